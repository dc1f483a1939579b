/*
 * Finds the signed-in Windows user and that user's UPN and GUID, using WMI queries and
 * System.DirectoryServices.AccountManagement lookups. GetCurrentUsername asks WMI's
 * computer-system record first and falls back to network logon sessions. The other public methods
 * take a "DOMAIN\name" or bare name and use IsLocalUser to choose between the machine and domain
 * directories. They build fallback values when a lookup yields nothing.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using NLog;
using System.Net;
using System.Net.NetworkInformation;

namespace OtgCommon.SystemUtil
{
    public class UserUtilWindows : UserUtil
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public string GetCurrentUsername()
        {
            _logger.Trace("+++ GetUsername()");

            string username = null;

            try
            {
                // Only the first row's UserName is used, and each ?. lets a null step end with a
                // null username instead of an exception.
                using var managementSearcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                using var collection = managementSearcher?.Get();
                var items = collection?.Cast<ManagementBaseObject>();
                var result = items?.FirstOrDefault();
                username = (string)result?["UserName"];
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Error occured when trying to use ManagementObjectSearcher to get username");
            }

            // A null value or any WMI exception leads to the logon-session fallback.
            if (username != null)
            {
                _logger.Info("from ManagementObjectSearcher: {0}", username);
            } else {
                username = UsernameFromWmiForRDP();
                _logger.Info("from ManagementObjectSearcher For RDP: {0}", username);
            }
            _logger.Trace("--- GetUsername()");

            return username;
        }

        public string GetUserUPN(string username)
        {
            _logger.Trace("+++ GetUserUPN()");
            var justUsername = username.Split('\\').Last();
            var constructedUPN = justUsername + "@" + GetDeviceName();
            string got = null;
            
            if (IsLocalUser(username))
            {
                _logger.Info("constructed local user UPN: {0}", constructedUPN);
                got = constructedUPN;
            }
            else
            {
                // For domain users the directory's UPN is preferred, then name@domain from the
                // machine's network settings, and finally the constructed value; an empty domain
                // name is skipped.
                got = GetUserPrincipalFromContext(username, ContextType.Domain)?.UserPrincipalName;
                if (got == null)
                {
                    var domainAddress = GetDomainAddress();
                    if(false == string.IsNullOrEmpty(domainAddress))
                    {
                        got = justUsername + "@" + domainAddress;
                        _logger.Info("UPN constructed from username@domainname: {0}", got);
                    }
                }
                else
                {
                    _logger.Info("got user from ContextType.Domain: {0}", got);
                }
            }

            if (got == null)
            {
                _logger.Info("got no UPN, use constructed.");
                got = constructedUPN;
            }

            _logger.Trace("--- GetUserUPN()");
            return got;
        }

        public string GetUserUUID(string username)
        {
            _logger.Trace("+++ GetUserUUID()");

            // Local users are looked up in the machine directory and all others in the domain
            // directory; the result is null when no principal or no Guid is found.
            ContextType contextType = IsLocalUser(username) ? ContextType.Machine : ContextType.Domain;
            var principal = GetUserPrincipalFromContext(username, contextType);

            var uuid = principal?.Guid?.ToString();
            _logger.Info("user uuid from {1}: {0}", uuid, contextType);
            
            _logger.Trace("--- GetUserUUID()");
            return uuid;
        }

        /// <summary>
        /// Get the user principal of the given user from contextType
        /// If contect does not contain user, return null.
        /// </summary>
        /// <param name="username">the user to look up</param>
        /// <param name="contextType">specify the context type to use</param>
        private UserPrincipal GetUserPrincipalFromContext(string username, ContextType contextType)
        {
            UserPrincipal principal = null;
            try
            {
                using (var context = new PrincipalContext(contextType))
                {
                    // The context is disposed before returning, and only a server-down error is
                    // turned into null; other exceptions reach the caller.
                    principal = UserPrincipal.FindByIdentity(context, username);
                }
            }
            catch (PrincipalServerDownException)
            {
                _logger.Warn("Context {0} is not available.", contextType);
            }
            return principal;
        }

        private string GetDeviceName()
        {
            string result = null;
            try
            {
                // Resolving the machine name through DNS can yield a qualified name; any failure
                // falls back to the bare machine name.
                result = Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch(Exception e)
            {
                _logger.Warn(e, "Failed to resolve machine name");
                result = Environment.MachineName;
            }

            // A name without a dot gets ".comp" appended, so the UPN always has a dotted suffix;
            // "PC1" becomes "PC1.comp".
            if(!result.Contains("."))
            {
                _logger.Debug("device name is not FQDN, appending .comp");
                result += ".comp";
            }

            return result;
        }

        private string GetDomainAddress()
        {
            // The caller treats a null or empty domain name as absent.
            return IPGlobalProperties.GetIPGlobalProperties()?.DomainName;
        }

        private string UsernameFromWmiForRDP()
        {
            string username = null;
            try
            {
                ManagementScope scope = new ManagementScope(@"\\localhost\root\CIMV2", null);
                scope.Connect();
                // LogonType 3 is a network logon; the first user name found is kept.
                ObjectQuery query = new ObjectQuery("SELECT LogonId  FROM Win32_LogonSession Where LogonType=3");
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                using var sessions = searcher.Get();
                foreach (ManagementObject queryObj in sessions)
                {
                    _logger.Debug("{0,-35} {1,-40}", "LogonId", queryObj["LogonId"]);
                    // For each session, the Win32_LoggedOnUser association yields the accounts
                    // tied to it; the first non-null Name ends both loops.
                    query = new ObjectQuery($@"Associators of {{Win32_LogonSession.LogonId={queryObj["LogonId"]}}} Where AssocClass=Win32_LoggedOnUser Role=Dependent");
                    using ManagementObjectSearcher querySearcher = new ManagementObjectSearcher(scope, query);
                    using var users = querySearcher.Get();
                    foreach (ManagementBaseObject user in users)
                    {
                        username = (string)user["Name"];
                        if(username != null)
                        {
                            _logger.Debug("Got username for RDP: {0}", username);
                            break;
                        }
                    }
                    if (username != null)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Exception found during querying ManagementObjectSearcher");
            }

            // The Name read above is used as a bare account name and given a prefix to match the
            // "DOMAIN\name" form: the machine name for local accounts, and the current process's
            // domain otherwise.
            if(username != null)
            {
                if (IsLocalUser(username))
                {
                    username = $"{Environment.MachineName}\\{username}";
                }
                else // Is domain user
                {
                    username = $"{Environment.UserDomainName }\\{username}";
                }
            }
            return username;
        }

        private bool IsLocalUser(string username)
        {
            bool result = false;

            var split = username.Split('\\');
            if (split.Length == 1)
            {
                try
                {
                    using (var context = new PrincipalContext(ContextType.Machine))
                    {
                        var principal = UserPrincipal.FindByIdentity(context, username);
                        if (principal != null)
                        {
                            result = true;
                        }
                    }
                }
                catch (PrincipalServerDownException)
                {
                    _logger.Warn("ContextType.{0} is not available.", ContextType.Domain);
                    // If the machine directory cannot be reached, the bare name is assumed to be
                    // local.
                    result = true;
                }
            }
            else
            {
                result = split.First().Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }

        private UserPrincipal GetLoggedInUserPrincipal()
        {
            var username = GetCurrentUsername();
            UserPrincipal principal = null;
            if (username != null)
            {
                _logger.Debug("username is {0}", username);
                // The machine context is searched before the domain, so a local account shadows a
                // domain account of the same name; an error in one context is logged and the next
                // one is tried.
                foreach (var type in new ContextType[] { ContextType.Machine, ContextType.Domain })
                {
                    try
                    {
                        using (var context = new PrincipalContext(type))
                        {
                            principal = UserPrincipal.FindByIdentity(context, username);
                            if (principal != null)
                            {
                                _logger.Info("Found user principal in context {0}", type);
                                return principal;
                            }
                        }
                    } catch (Exception ex)
                    {
                        _logger.Warn(ex, "failed to get user principal context using type {0}", type);
                    }
                }
            }
            else
            {
                _logger.Warn("failed to get username");
            }

            return null;
        }
    } // end of class
}
