/*
 * Plain data classes that Json.NET fills from the "result" part of the device configuration reply
 * once schema defaults have been merged into the JSON. DeviceConfig is the root: Cfg holds
 * persistent and runtime settings, Filters lists resolver filters, and Actions holds the requested
 * device actions, reusing MoveAction and UpgradeAction. DeviceConfigRPC reads Cfg.Runtime.Otg and
 * Filters after deserialization and may fill in NCSIEchoResolver. A member missing from both the
 * reply and the schema defaults keeps its C# default: null for references, 0 for ints and false
 * for bools.
 */
using Newtonsoft.Json;

namespace OtgCommon.JsonObjects
{
    /// <summary>
    /// JSON keys "rpc", "key" and "location" differ from the property names, so each one is mapped
    /// explicitly.
    /// </summary>
    public class MoveAction
    {
        [JsonProperty("rpc")]
        public string RPCURL
        {
            get;
            set;
        }
        [JsonProperty("key")]
        public string DeviceKey
        {
            get;
            set;
        }
        [JsonProperty("location")]
        public LocationConfig Location
        {
            get;
            set;
        }

        /// <summary>
        /// Has no JsonProperty attributes, so "name" and "randomize" bind by case-insensitive name;
        /// Randomize is false when the key is absent.
        /// </summary>
        public class LocationConfig {
            public string Name
            {
                get;
                set;
            }
            public bool Randomize
            {
                get;
                set;
            }
        }

    }
    public class UpgradeAction
    {
        [JsonProperty("url")]
        public string URL
        {
            get;
            set;
        }
        [JsonProperty("args")]
        public string Args
        {
            get;
            set;
        }
        /// <summary>
        /// Kept as raw text; nothing here parses or compares versions.
        /// </summary>
        [JsonProperty("version")]
        public string Version
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Shape of the "result" part of the device configuration reply; unmarked properties bind by
    /// case-insensitive name matching in Json.NET.
    /// </summary>
    public class DeviceConfig
    {
        /// <summary>
        /// DeviceConfigRPC reads Cfg.Runtime.Otg on a reply without an error without checking for
        /// null, so the reply or the schema defaults must supply this path.
        /// </summary>
        public CfgType Cfg
        {
            get;
            set;
        }
        /// <summary>
        /// When NCSIEchoResolver is null, DeviceConfigRPC scans this array with LINQ, so a null
        /// Filters throws there.
        /// </summary>
        public Filter[] Filters
        {
            get;
            set;
        }
        public ActionsType Actions
        {
            get;
            set;
        }


        public class CfgType
        {
            public PersistentConfig Persistent
            {
                get;
                set;
            }
            public RuntimeConfig Runtime
            {
                get;
                set;
            }

            public class PersistentConfig
            {
                /// <summary>
                /// Only this member uses an explicit snake_case key; the others in CfgType bind by
                /// name.
                /// </summary>
                [JsonProperty("device_key")]
                public string DeviceKey
                {
                    get;
                    set;
                }
            }
            
            public class RuntimeConfig
            {
                public OTGConfig Otg
                {
                    get;
                    set;
                }
                /// <summary>
                /// An int, so a missing value reads as 0 rather than null.
                /// </summary>
                public int Reconfigure
                {
                    get;
                    set;
                }
                public Location[] Locations
                {
                    get;
                    set;
                }
                public string User
                {
                    get;
                    set;
                }
                
                public class OTGConfig
                {
                    /// <summary>
                    /// A public field rather than a property; Json.NET binds public fields with
                    /// JsonProperty the same way it binds properties.
                    /// </summary>
                    [JsonProperty("interfaces_to_ignore")]
                    public string[] InterfacesToIgnore;
                    [JsonProperty("filter_strategy")]
                    public string FilterStrategy;
                    /// <summary>
                    /// Non-nullable ints: a missing key gives 0, but a JSON null in the reply is
                    /// kept by the default merge and then fails conversion to int.
                    /// </summary>
                    [JsonProperty("ncsi_interval")]
                    public int NCSIInterval
                    {
                        get;
                        set;
                    }
                    [JsonProperty("ncsi_interval_disconnected")]
                    public int NCSIIntervalDisconnected
                    {
                        get;
                        set;
                    }
                    [JsonProperty("ncsi_timeout")]
                    public int NCSITimeout
                    {
                        get;
                        set;
                    }
                    [JsonProperty("ncsi_event_delay")]
                    public int NCSIEventDelay 
                    { 
                        get; 
                        set; 
                    }
                    /// <summary>
                    /// When this is null after deserialization, DeviceConfigRPC sets it to the
                    /// first resolver of the first filter that has neither Domain nor Rule, and it
                    /// stays null if there is none.
                    /// </summary>
                    [JsonProperty("ncsi_echo_resolver")]
                    public string NCSIEchoResolver
                    {
                        get;
                        set;
                    }
                    [JsonProperty("ncsi_url")]
                    public string NCSIUrl
                    {
                        get;
                        set;
                    }
                    [JsonProperty("log_level")]
                    public string LogLevel
                    {
                        get;
                        set;
                    }
                    [JsonProperty("tray_type")]
                    public string TrayType
                    {
                        get;
                        set;
                    }
                    /// <summary>
                    /// A missing key leaves false unless the schema supplies a default.
                    /// </summary>
                    [JsonProperty("unbound_use_syslog")]
                    public bool UnboundUseSyslog
                    {
                        get;
                        set;
                    }
                    [JsonProperty("unbound_log_queries")]
                    public bool UnboundLogQueries
                    {
                        get;
                        set;
                    }
                }

                /// <summary>
                /// Items of the Locations array; Name, Tag and Rule bind by case-insensitive name.
                /// </summary>
                public class Location
                {
                    public string Name
                    {
                        get;
                        set;
                    }
                    public string Tag
                    {
                        get;
                        set;
                    }
                    public string Rule
                    {
                        get;
                        set;
                    }
                }
            }
        }

        /// <summary>
        /// A filter with neither Domain nor Rule acts as the catch-all used for the NCSI echo
        /// resolver fallback.
        /// </summary>
        public class Filter
        {
            public string[] Resolvers
            {
                get;
                set;
            }
            public string Domain
            {
                get;
                set;
            }
            public string Rule
            {
                get;
                set;
            }
            /// <summary>
            /// Mapped from "resolve_as"; the other members bind by name.
            /// </summary>
            [JsonProperty("resolve_as")]
            public string[] ResolveAs
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Move and Upgrade stay null when absent, while the bool flags read false, so a missing
        /// flag is indistinguishable from an explicit false.
        /// </summary>
        public class ActionsType
        {
            public MoveAction Move
            {
                get;
                set;
            }
            public bool Uninstall
            {
                get;
                set;
            }
            public bool Shutdown
            {
                get;
                set;
            }
            public bool Disable
            {
                get;
                set;
            }
            public UpgradeAction Upgrade
            {
                get;
                set;
            }
        }
    }

}
