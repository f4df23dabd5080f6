using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using Caliburn.Micro;

namespace GalsaLia.EmailManager.Common.Validation
{
    /// <summary>
    /// A view model validated through the DataAnnotations attributes on its properties. Every
    /// property change revalidates it; fields written without a change notification need an
    /// explicit SetIsValid. IDataErrorInfo serves bindings with ValidatesOnDataErrors.
    /// </summary>
    public class ValidatableViewModel : PropertyChangedBase, IValidatable, IDataErrorInfo
    {
        private bool _isValid;

        public bool IsValid
        {
            get => _isValid;
            set
            {
                if (_isValid == value)
                {
                    return;
                }

                _isValid = value;
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }

        public ICollection<string> ValidationErrors { get; } = new List<string>();

        /// <summary>
        /// Validates every annotated property, refills ValidationErrors and sets IsValid.
        /// </summary>
        public void SetIsValid()
        {
            var results = new List<ValidationResult>();
            var valid = Validator.TryValidateObject(this, new ValidationContext(this), results, true);

            ValidationErrors.Clear();
            foreach (var result in results)
            {
                ValidationErrors.Add(result.ErrorMessage);
            }

            IsValid = valid;
        }

        public override void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            base.NotifyOfPropertyChange(propertyName);

            // The change of IsValid itself needs no revalidation.
            if (propertyName != nameof(IsValid))
            {
                SetIsValid();
            }
        }

        string IDataErrorInfo.Error => string.Join(Environment.NewLine, ValidationErrors);

        /// <summary>
        /// The messages for one property, or null when it is valid or not a property.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                var property = GetType().GetProperty(columnName);
                if (property == null)
                {
                    return null;
                }

                var results = new List<ValidationResult>();
                if (Validator.TryValidateProperty(property.GetValue(this), new ValidationContext(this) { MemberName = columnName }, results))
                {
                    return null;
                }

                return string.Join(Environment.NewLine, results.Select(r => r.ErrorMessage));
            }
        }
    }
}
