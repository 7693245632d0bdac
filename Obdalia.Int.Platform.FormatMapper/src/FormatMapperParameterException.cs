/*
 * Exception for format mapper parameter errors that carries a public, writable Processed flag, set
 * either through one constructor or directly on the field.
 */
using System;

namespace Obdalia.Int.Platform.FormatMapper
{
    public class FormatMapperParameterException : Exception
    {
        /// <summary>
        /// Indicate if Exception as already been processed
        /// </summary>
        public bool Processed;
        
        /// <summary>
        /// Every constructor except the message-and-flag overload leaves Processed at its default
        /// of false.
        /// </summary>
        public FormatMapperParameterException()
        {
        }

        public FormatMapperParameterException(string message)
            : base(message)
        {
           
        }

        public FormatMapperParameterException(string message, bool Processed)
            : base(message)
        {
            // The parameter shares the field's name, so "this." is required to assign the field.
            this.Processed = Processed;
        }

        public FormatMapperParameterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
