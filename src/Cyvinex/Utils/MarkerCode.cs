/*
 * Two marker codes: RandomColor is zero and MarkForDestruction is one.
 */
using UnityEngine;

namespace Cyvinex.Utils
{
    public enum MarkerCode
    {
        RandomColor,
        MarkForDestruction
    }
}
