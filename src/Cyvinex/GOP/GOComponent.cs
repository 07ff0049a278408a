/*
 * Contract for components that expose paired Register and DeRegister calls.
 */
using UnityEngine;

namespace Cyvinex.GOP
{
    public interface GOComponent
    {
        public void Register ();
        public void DeRegister ();
    }
}
