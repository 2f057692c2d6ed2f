using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// What every item of a change set carries: the local id (Id), the local composite id
    /// (ClientId), the online id (AmtId), the change, and the bookkeeping flags.
    /// </summary>
    public class Identity
    {
        public string Id { get; set; }
        public string ClientId { get; set; }
        public string AmtId { get; set; }
        public OperationType Operation { get; set; }
        public bool IsSelfClosing { get; set; }
        public bool SkipMapping { get; set; }
        public bool IgnoreInChangeLog { get; set; }
        public bool IsPrivate { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }

        /// <summary>
        /// A one-line description for the log ("f", the only format used).
        /// </summary>
        public virtual string ToString(string format)
        {
            return $"{GetType().Name} Id={Id} ClientId={ClientId} AmtId={AmtId} Operation={Operation}" + Details();
        }

        public override string ToString()
        {
            return ToString("f");
        }

        protected virtual string Details()
        {
            return string.Empty;
        }

        /// <summary>
        /// Ordinal text equality where null and empty are the same.
        /// </summary>
        protected static bool Same(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A date as the tree stores it: free text such as "12 Mar 1901" or "abt 1900".
    /// </summary>
    public class Date
    {
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// Null for a null or blank text.
        /// </summary>
        public static Date Parse(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : new Date { Value = text.Trim() };
        }

        public static bool AreEqual(Date a, Date b)
        {
            return string.Equals(a?.Value ?? string.Empty, b?.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
