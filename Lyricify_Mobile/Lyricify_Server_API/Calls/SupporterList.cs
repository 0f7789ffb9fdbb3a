using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Lyricify_Server_API.Calls
{
    public class SupporterList
    {
        /// <summary>
        /// Create a <see cref="SupporterList"/>
        /// </summary>
        /// <param name="supportType">Support type</param>
        [JsonConstructor]
        public SupporterList(string supportType)
        {
            // Supporters starts empty rather than null, so callers can enumerate or add without a
            // null check even when the JSON omits the list.
            SupportType = supportType;
            Supporters = new List<Supporter>();
        }

        /// <summary>
        /// Support type
        /// </summary>
        public string SupportType { get; set; }

        /// <summary>
        /// List udpated time
        /// </summary>
        public DateTime? UpdatedTime { get; set; }

        /// <summary>
        /// Supporters
        /// </summary>
        public List<Supporter> Supporters { get; set; }


        /// <summary>
        /// Has three constructors; the nullable-amount one is marked JsonConstructor so
        /// deserialisation picks it and a missing amount stays null instead of zero.
        /// </summary>
        public class Supporter
        {
            /// <summary>
            /// Create a <see cref="Supporter"/>
            /// </summary>
            /// <param name="name">Supporter name</param>
            public Supporter(string name)
            {
                Name = name;
            }
            /// <summary>
            /// Create a <see cref="Supporter"/>
            /// </summary>
            /// <param name="name">Supporter name</param>
            /// <param name="amount">Support money</param>
            public Supporter(string name, int amount) : this(name)
            {
                // Chains to the name constructor first, so Name is always set before Amount.
                Amount = amount;
            }

            /// <summary>
            /// Create a <see cref="Supporter"/>
            /// </summary>
            /// <param name="name">Supporter name</param>
            /// <param name="amount">Support money</param>
            [JsonConstructor]
            public Supporter(string name, int? amount) : this(name)
            {
                // A null amount leaves Amount unset, the same as the name-only constructor.
                Amount = amount;
            }

            /// <summary>
            /// Supporter name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Support money
            /// </summary>
            public int? Amount { get; set; }
        }
    }
}
