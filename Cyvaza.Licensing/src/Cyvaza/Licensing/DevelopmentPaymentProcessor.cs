/*
 * Simulates a payment processor that approves, settles and voids orders without charging anything,
 * and keeps each resulting transaction in a named one-megabyte memory-mapped region, so instances
 * that open the same name share one log. The region starts with two 32-bit integers: the
 * transaction count at offset 0 and the next free byte at offset 4. From offset 8 come records,
 * each a 32-bit length followed by the binary-serialized transaction. Authorize, Charge and Refund
 * each reserve an id by bumping the count and then append one record, so the nth record holds id
 * n. Lookup walks the records to find one by that id.
 */
namespace Cyvaza.Licensing
{
    using System;
    using System.Globalization;
    using System.IO.MemoryMappedFiles;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// Use for testing payment processor to make selling licenses free for development and testing purposes.
    /// </summary>
    public class DevelopmentPaymentProcessor : IPaymentProcessor
    {
        #region Private Fields

        /// <summary>
        /// Named map created or opened in the constructor; it holds the counters and every record,
        /// and Dispose releases it.
        /// </summary>
        private readonly MemoryMappedFile transactionsFile;

        private bool isDisposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DevelopmentPaymentProcessor"/> class.
        /// </summary>
        public DevelopmentPaymentProcessor()
        {
            // 2 to the 20th is 1,048,576 bytes, the fixed capacity for the header and all records.
            var oneMB = (int)Math.Pow(2, 20);
            // CreateOrOpen returns the existing map when one with this name is already open, so a
            // new instance continues that log. A freshly created map reads as zeros, which gives a
            // count of 0.
            this.transactionsFile = MemoryMappedFile.CreateOrOpen("DevelopmentPaymentProcessorTransactions", oneMB);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DevelopmentPaymentProcessor"/> class.
        /// </summary>
        ~DevelopmentPaymentProcessor()
        {
            // Called from the finalizer with false, so only the underlying handle is closed and
            // the managed wrapper is left alone.
            this.Dispose(false);
        }

        #endregion

        #region Public Properties

        public string ProcessorName { get { return "Development"; } }

        /// <summary>
        /// Stamped on every transaction as its payment method, alongside ProcessorName.
        /// </summary>
        public string PaymentMethod { get { return "Bogus Credit Card"; } }

        /// <inheritdoc/>
        public bool IsDisposed
        {
            get { return this.isDisposed; }
            private set { this.isDisposed = value; }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Gets the number of transactions.
        /// </summary>
        private int NumberOfTransactions
        {
            get
            {
                // Each access opens a fresh view over the whole map and disposes it, so no view is
                // held between calls.
                var va = this.transactionsFile.CreateViewAccessor();
                try
                {
                    // Offset 0 holds the count, which is also the last id issued.
                    return va.ReadInt32(0);
                }
                finally
                {
                    va?.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets or sets the location within the transactions file for the next free byte.
        /// </summary>
        private int NextByteIndex
        {
            get
            {
                var va = this.transactionsFile.CreateViewAccessor();
                try
                {
                    var location = va.ReadInt32(4);
                    // Zero means the header was never set, since no record can start before offset
                    // 8; the getter stores 8 so the first record lands just past the header.
                    if (location == 0)
                    {
                        location = 8;
                        va.Write(4, location);
                    }

                  return location;
                }
                finally
                {
                    va?.Dispose();
                }
            }

            set
            {
                var va = this.transactionsFile.CreateViewAccessor();
                try
                {
                    // Set only by PersistTransaction, after writing a record, to the byte just
                    // past that record.
                    va.Write(4, value);
                }
                finally
                {
                    va?.Dispose();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <inheritdoc/>
        public Transaction Authorize(LicenseOrder order)
        {
            // The id comes from the shared counter and is formatted with the invariant culture, so
            // Lookup can parse it back with int.TryParse.
            var nextId = this.GetNextId();
            var result = new Transaction(
                TransactionType.Authorization,
                new ProcessorTransactionId(nextId.ToString(CultureInfo.InvariantCulture)),
                order.ReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                this.PaymentMethod,
                order.Notes,
                this.ProcessorName,
                "Approved");

            // Appending right after reserving the id keeps each record's position in step with its
            // id, which GetById relies on.
            this.PersistTransaction(result);
            return result;
        }

        /// <inheritdoc/>
        public Transaction Charge(LicenseOrder order, Transaction approval = null)
        {
            // The approval argument is not used; a charge gets its own id and record just like an
            // authorization, marked Settled.
            var nextId = this.GetNextId();
            var result = new Transaction(
                TransactionType.Charge,
                new ProcessorTransactionId(nextId.ToString(CultureInfo.InvariantCulture)),
                order.ReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                this.PaymentMethod,
                order.Notes,
                this.ProcessorName,
                "Settled");

            this.PersistTransaction(result);
            return result;
        }

        /// <inheritdoc/>
        public Transaction Refund(Transaction transaction, LicenseOrder order)
        {
            // The refund carries the original transaction's order reference but the total and
            // notes of the order passed in.
            var nextId = this.GetNextId();
            var result = new Transaction(
                TransactionType.Refund,
                new ProcessorTransactionId(nextId.ToString(CultureInfo.InvariantCulture)),
                transaction.OrderReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                this.PaymentMethod,
                order.Notes,
                this.ProcessorName,
                "Voided");

            this.PersistTransaction(result);
            return result;
        }

        /// <inheritdoc/>
        public Transaction Lookup(string processorTransactionId)
        {
            if (processorTransactionId == null)
            {
                throw new ArgumentNullException(nameof(processorTransactionId));
            }

            // Ids are issued as decimal integers, so text that does not parse as Int32 is
            // rejected.
            if (!int.TryParse(processorTransactionId, out int id))
            {
                throw new ArgumentException($"Invalid format. {nameof(processorTransactionId)} must be an {nameof(Int32)}.");
            }

            // Ids start at 1 while GetById counts records to skip from the start, so id 3 becomes
            // index 2.
            return this.GetById(id - 1);
        }

        /// <inheritdoc/>
        public System.Collections.Generic.IEnumerable<Transaction> LookupTransactions(
            DateTimeOffset start,
            DateTimeOffset? end)
        {
            throw new NotImplementedException();
        }

        public SubscriptionStatus GetSubscriptionStatus(Transaction subscriptionPurchase)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            try
            {
                this.Dispose(true);
            }
            finally
            {
                // Runs in finally so the instance reports disposed even if releasing the map
                // throws; suppressing finalization stops the finalizer from closing the handle
                // again.
                this.IsDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the next transaction id.
        /// </summary>
        /// <returns>The next id to use for a <see cref="Transaction"/>.</returns>
        private int GetNextId()
        {
            // Read, increment, write on offset 0: with a count of 4 this writes and returns 5. The
            // read and the write go through separate views.
            var result = this.NumberOfTransactions + 1;
            var va = this.transactionsFile.CreateViewAccessor();
            try
            {
                va.Write(0, result);
            }
            finally
            {
                va?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Runs clean up code.
        /// </summary>
        /// <param name="disposing">If called from Dispose, <c>true</c>, otherwise <c>false</c>.</param>
        private void Dispose(bool disposing)
        {
            // Dispose disposes the managed MemoryMappedFile; the finalizer path only closes the
            // raw handle if it is still open.
            if (disposing)
            {
                this.transactionsFile.Dispose();
            }
            else
            {
                var handle = this.transactionsFile.SafeMemoryMappedFileHandle;
                if (handle != null && !handle.IsClosed)
                {
                    handle.Close();
                }
            }
        }

        private void PersistTransaction(Transaction transaction)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // Serializing into a byte array first makes the length known before the length
                // prefix is written.
                var bf = new BinaryFormatter();
                bf.Serialize(ms, transaction);
                var bytes = ms.ToArray();
                // Read before the write view opens; on first use this also sets the header's next
                // free byte to 8.
                var location = this.NextByteIndex;
                var va = this.transactionsFile.CreateViewAccessor();
                try
                {
                    var length = bytes.Length;
                    va.Write(location, length);
                    // Example: with location 8 and a 300-byte payload, the length goes at 8, the
                    // bytes at 12 to 311, and the next free byte becomes 312.
                    location += 4;
                    va.WriteArray(location, bytes, 0, length);
                    this.NextByteIndex = location + length;
                }
                finally
                {
                    va?.Dispose();
                }
            }
        }

        private Transaction GetById(int id)
        {
            using (var va = this.transactionsFile.CreateViewAccessor())
            {
                // Records begin right after the 8-byte header.
                var location = 8;
                // Skips id records by jumping over each length prefix and its payload; with a
                // 300-byte first record, index 1 starts at 8 + 4 + 300 = 312.
                for (int i = 0; i < id; i++)
                {
                    var len = va.ReadInt32(location);
                    location += 4 + len;
                }

                var length = va.ReadInt32(location);
                var bytes = new byte[length];
                va.ReadArray(location + 4, bytes, 0, length);
                var bf = new BinaryFormatter();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    // Turns the payload after the length prefix back into the Transaction that
                    // PersistTransaction stored.
                    return (Transaction)bf.Deserialize(ms);
                }
            }
        }
        #endregion
    }
}
