/*
 * Marker attribute: ToDataTable leaves out any property carrying it when building columns.
 */
using System;

namespace CysaRio.Helpers.Data.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class DataTableIgnoreAttribute : Attribute
{
}
