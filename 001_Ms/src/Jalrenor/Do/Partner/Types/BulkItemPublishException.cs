/*
 * An exception that carries a SimplePublisherErrorCodes value and its own message.
 */
using System;
namespace Ms.Jalrenor.Do.Partner.Types
{
    public class BulkItemPublishException : Exception
    {
        public SimplePublisherErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
