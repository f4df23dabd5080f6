// The maker's IxsaLia.Core library, not served: the enum extension the add-in calls.
using System;
using System.ComponentModel;
using System.Reflection;

namespace IxsaLia.Core.Extensions;

public static class EnumExtensions
{
    // The enum value's [Description], or its name when it has none.
    public static string GetDescription(this Enum value)
    {
        string name = value.ToString();
        FieldInfo field = value.GetType().GetField(name);
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
