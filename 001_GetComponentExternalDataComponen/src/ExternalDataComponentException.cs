/*
 * Exception type the external data helpers throw, carrying only a message.
 */
using System;

namespace Get.Component.ExternalDataComponent
{
    public class ExternalDataComponentException : Exception
    {
        public ExternalDataComponentException(string message) : base(message)
        {
        }
    }
}
