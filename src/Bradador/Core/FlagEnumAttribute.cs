/*
 * Declares an empty Unity property attribute with no settings, so applying it only tags a field.
 */
using UnityEngine;

namespace Bradador.Core
{
    public class FlagEnumAttribute : PropertyAttribute
    {
        public FlagEnumAttribute()
        {
        }
    }
}
