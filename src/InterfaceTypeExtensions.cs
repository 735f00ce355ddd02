/*
 * Returns the enum member name of an InterfaceType value.
 */
using System;

namespace NordeLix
{
    /// <summary>
    /// Identifies device interface.
    /// </summary>
    public static class InterfaceTypeExtensions
    {
        public static string GetName(this InterfaceType value) => Enum.GetName(typeof(InterfaceType), value);
    }
}
