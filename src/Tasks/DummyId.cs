/*
 * Parses ids of the form "~FTMID_<id>_<session>" into their parts. Validation stops at the first
 * failure and leaves IsValid false. The session must be an 8-4-4-4-12 hex GUID, checked without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FTM.Sync.Manager.Tasks
{
    public class DummyId
    {
        public bool IsValid { get; }

        public string SessionId { get; }

        public string FullId { get; }

        public string IdStr { get; }

        public long Id { get; }
        public string InternalValue { get; }

        public DummyId(string dummyId)
        {
            this.InternalValue = dummyId;
            if (string.IsNullOrEmpty(this.InternalValue))
            {
                this.IsValid = false;
                return;
            }

            var dummyTag = "~FTMID_";
            if (!this.InternalValue.StartsWith(dummyTag) || this.InternalValue.Length <= dummyTag.Length)
            {
                this.IsValid = false;
                return;
            }

            // "~FTMID_42_<guid>" splits into "~FTMID", "42" and the GUID. Removing the last and
            // first parts leaves "42", so IdStr is "42" and Id is 42.
            var splittedValue = this.InternalValue.Split('_').ToList();
            var sessionId = splittedValue.Last();

            var regex = @"^[0-9A-F]{8}[-][0-9A-F]{4}[-][0-9A-F]{4}[-][0-9A-F]{4}[-][0-9A-F]{12}$";
            if (Regex.IsMatch(sessionId, regex, RegexOptions.IgnoreCase))
            {
                this.SessionId = sessionId;
            }
            else
            {
                this.IsValid = false;
                return;
            }

            if (splittedValue.Remove(splittedValue.Last()) && splittedValue.Remove(splittedValue.First()))
            {
                this.FullId = string.Join("_", splittedValue);

                // FullId keeps every middle part joined with underscores; IdStr and Id use only
                // the first. With no id part IdStr stays null and the id is invalid.
                this.IdStr = splittedValue.FirstOrDefault();

                long intId;
                // IsValid ends up depending only on whether IdStr parses as a long.
                this.IsValid = long.TryParse(this.IdStr, out intId);

                this.Id = intId;
            }
            else
            {
                this.IsValid = false;
                return;
            }
        }

        public bool IsEqualSession(string sessionId)
        {
            // Returns false for invalid ids before SessionId is read, and compares without regard
            // to case.
            return this.IsValid && this.SessionId.Equals(sessionId, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
