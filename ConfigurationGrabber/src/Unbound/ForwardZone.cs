using System;

namespace ConfigurationGrabber.Unbound
{
    /// <summary>
    /// One forward-zone section of the resolver config; zones sort by domain.
    /// </summary>
    public class ForwardZone : IComparable<ForwardZone>
    {
        public string Domain { get; set; }

        public string[] Resolvers { get; set; }

        public int CompareTo(ForwardZone other)
        {
            return string.CompareOrdinal(Domain, other?.Domain);
        }
    }
}
