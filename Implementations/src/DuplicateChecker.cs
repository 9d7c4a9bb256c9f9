/*
 * Reports whether a sender's message repeats one recorded within the last ten seconds, keeping a
 * self-pruning list of recent entries.
 */
namespace Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class DuplicateChecker
    {
        private List<DuplicateCheckerEntry> _entries;

        /// <summary>
        /// The list is created on first access, so Entries is never null.
        /// </summary>
        public List<DuplicateCheckerEntry> Entries => _entries ?? (_entries = new List<DuplicateCheckerEntry>());

        public bool IsDuplicate(Guid from, string message)
        {
            // Expired entries are purged first, so a pair first seen eleven seconds ago counts as
            // new and is recorded again with a fresh ten-second expiry.
            ExpireEntries();

            // A match needs the same sender Guid and an ordinal-equal message string; a hit does
            // not extend the existing entry's expiry.
            if (Entries.Any(e => e.From == from && e.Message == message))
            {
                return true;
            }

            Entries.Add(new DuplicateCheckerEntry
            {
                From = from, 
                ExpiryDate = DateTime.Now.Add(new TimeSpan(0, 0, 10)),
                Message = message
            });

            return false;
        }

        private void ExpireEntries()
        {
            Entries.Where(e => e.IsExpired).ToList()
                .ForEach(e => Entries.Remove(e));
        }
    }
}
