/*
 * Collects error messages in order; a result is valid exactly when none was added.
 */
using System.Collections.Generic;

namespace Eta.Core.Validation
{
    public class ValidationResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool IsValid => Errors.Count == 0;
        public void AddError(string error) => Errors.Add(error);
    }
}
