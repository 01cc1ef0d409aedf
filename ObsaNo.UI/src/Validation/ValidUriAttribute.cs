/*
 * Accepts only non-empty strings that parse as absolute URIs, and rejects null, other types and
 * relative paths.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ObsaNo.UI.Validation;

public class ValidUriAttribute : ValidationAttribute
{
    public override bool IsValid(object? value)
    {
        if (value is not string url || string.IsNullOrEmpty(url))
        {
            return false;
        }
        
        return Uri.TryCreate(url, UriKind.Absolute, out _);
    }
}
