/*
 * Extension method that returns an enum member's DescriptionAttribute text. If the member has no
 * such attribute, it returns the member name instead.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;


public static class HelpExtensions
{
    /// <summary> 获得Enum描述 </summary>
    public static string GetEnumDescription(this Enum value)
    {
        DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
        if ((attributes != null) && (attributes.Length > 0)) return attributes[0].Description; else return value.ToString();
    }
}
