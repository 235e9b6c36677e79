/*
 * Data-annotation check for a property or parameter holding a marking code. Non-string values
 * fail, and null fails too, so the attribute also rejects a missing value. Strings go to
 * MarkingCodeValidator.IsValidMarkingCodeFormat, and the error message is fixed whatever the
 * member name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Waiter.Shared.Marking;

namespace WaiterServer.SelfHost.WebApi.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public class MarkingCodeAttribute : ValidationAttribute
    {
        public override string FormatErrorMessage(string name)
        {
            return "Marking code has invalid format";
        }

        public override bool IsValid(object value)
        {
            if (value is not string markingCode)
            {
                return false;
            }

            var validator = new MarkingCodeValidator();
            return validator.IsValidMarkingCodeFormat(markingCode);
        }
    }
}
