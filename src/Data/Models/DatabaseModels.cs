/*
 * Plain data classes describing offense groups and charge groups, each group holding a named list
 * of entries with fines and related settings. Every class has a public parameterless constructor
 * and settable scalar properties, which is the shape that XmlSerializer needs to create and fill
 * instances.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PatrolSuite.Data.Models
{
    public sealed class OffenseGroup
    {
        public string Name { get; set; }

        /// <summary>
        /// The setter is private, so the list is never replaced from outside. Callers and
        /// deserialization add entries through the getter instead.
        /// </summary>
        public List<OffenseDefinition> Offenses { get; private set; }

        /// <summary>
        /// The list is created here, so Offenses is empty rather than null on a new group.
        /// </summary>
        public OffenseGroup()
        {
            Offenses = new List<OffenseDefinition>();
        }
    }

    public sealed class OffenseDefinition
    {
        public string Name { get; set; }

        public int Fine { get; set; }

        public bool Arrestable { get; set; }

        public OffenseDefinition()
        {
        }
    }

    public sealed class ChargeGroup
    {
        public string Name { get; set; }

        public List<ChargeDefinition> Charges { get; private set; }

        public ChargeGroup()
        {
            // As with OffenseGroup, Charges starts empty so it can be filled without a null check.
            Charges = new List<ChargeDefinition>();
        }
    }

    public sealed class ChargeDefinition
    {
        public string Name { get; set; }

        public bool IsTraffic { get; set; }

        public int Fine { get; set; }

        public int ProbationChance { get; set; }

        public string MinimumSentence { get; set; }

        public string MaximumSentence { get; set; }

        public ChargeDefinition()
        {
        }
    }
}
