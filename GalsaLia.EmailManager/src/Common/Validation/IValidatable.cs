/*
 * Exposes an object's validity flag and its collection of validation error messages.
 */
using System.Collections.Generic;

namespace GalsaLia.EmailManager.Common.Validation
{
    public interface IValidatable
    {
        bool IsValid { get; set; }
        ICollection<string> ValidationErrors { get; }
    }

}
