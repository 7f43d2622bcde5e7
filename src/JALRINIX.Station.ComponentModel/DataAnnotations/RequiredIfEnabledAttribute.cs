/*
 * Extends RequiredAttribute so that a value is required only when a named bool property on the
 * validated object (default "Enabled") equals Value (default true). IsValid reads that property by
 * reflection. When the validation context's services provide a localizer factory, it also creates
 * a localizer. FormatErrorMessage uses that localizer, or plain string.Format when there is none.
 * The localizer is cached in a field, so the parameterless override reuses whatever the last
 * IsValid call stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.Localization;

namespace JALRINIX.Station.ComponentModel.DataAnnotations
{
    public class RequiredIfEnabledAttribute : RequiredAttribute
    {

        private IStringLocalizer _localizer;
        private string _Field = "Enabled";
        public string Field { get => _Field; set => _Field = value; }

        private bool _Value = true;
        public bool Value { get => _Value; set => _Value = value; }



        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var instance = validationContext.ObjectInstance;
            var localizerFactory = (IStringLocalizerFactory)validationContext.GetService(typeof(IStringLocalizerFactory));
            if (localizerFactory != null)
                _localizer = localizerFactory.Create(typeof(RequiredIfEnabledAttribute));
            // The lookup is by exact public property name on the runtime type of the object being
            // validated.
            var property = instance.GetType().GetProperty(this.Field);
            if (property != null)
            {
                // The cast unboxes directly, so the named property must hold a bool.
                var fieldValue = (bool)property.GetValue(instance);
                // Example: with Field "Enabled" and Value true, an object whose Enabled is true
                // fails when value is null or empty. When Enabled is false, any value passes.
                if (this.Value == fieldValue)
                    if (value == null || value.ToString() == "")
                        return new ValidationResult(this.FormatErrorMessage(validationContext.DisplayName, _localizer));
                // Returning null means success to the DataAnnotations validator.
                return null;
            }
            else
            {
                // When the named property does not exist, validation fails whatever the value is.
                return new ValidationResult(_localizer != null ? _localizer["Required field {0} was not found.",Field] : string.Format("Required field {0} was not found.", this.Field));

            }
        }

        public override string FormatErrorMessage(string name)
        {
            return FormatErrorMessage(name, _localizer);
        }

        public string FormatErrorMessage(string name, IStringLocalizer localizer=null)
        {
            // {0} is the display name, {1} is Field and {2} is Value in lower case. For example:
            // "The Url field is required when the Enabled field's value equal true."
            var format = this.ErrorMessage ?? "The {0} field is required when the {1} field's value equal {2}.";
            return localizer == null ? string.Format(format, name, this.Field, this.Value.ToString().ToLower()) : localizer[format, name, this.Field, this.Value.ToString().ToLower()];
        }


        /// <summary>
        /// Adds the pair only when the key is absent and reports whether it added it. An existing
        /// entry is never overwritten.
        /// </summary>
        public bool MergeAttribute(IDictionary<string, string> attributes, string key, string value)
        {
            if (attributes.ContainsKey(key))
                return false;
            attributes.Add(key, value);
            return true;
        }


    }
}
