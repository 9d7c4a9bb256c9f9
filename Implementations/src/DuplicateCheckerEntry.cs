/*
 * One recorded sender and message pair for DuplicateChecker, expiring once the local clock passes
 * ExpiryDate.
 */
namespace Implementations
{
    using System;

    public class DuplicateCheckerEntry
    {
        public Guid From { get; set; }

        public string Message { get; set; }

        public DateTime ExpiryDate { get; set; }

        public bool IsExpired => this.ExpiryDate < DateTime.Now;
    }
}
