/*
 * Defines a serializable exception for payment processor failures, whose message combines the
 * caller's text with the processor, each text taken from string resources by numeric id.
 */
using System;
using System.Text;

namespace Cyvaza.Licensing
{
    [Serializable]
    public class PaymentProcessorException : Exception
    {
        public PaymentProcessorException() : base()
        {
        }

        /// <summary>
        /// A null message switches to a format that holds only the processor. Base arguments are
        /// evaluated first, so the message is built before the body rejects a null processor with
        /// ArgumentNullException.
        /// </summary>
        public PaymentProcessorException(string message, IPaymentProcessor paymentProcessor) : base(message != null ? string.Format(AntiDebugging.StringResources.GetString(11245), (object)message, (object)paymentProcessor) : string.Format(AntiDebugging.StringResources.GetString(11212), (object)paymentProcessor))
        {
            if (paymentProcessor == null)
                throw new ArgumentNullException(AntiDebugging.StringResources.GetString(11266));
        }

        /// <summary>
        /// Runs during deserialization and restores the state that Exception saved.
        /// </summary>
        protected PaymentProcessorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
