// Stand-in for LabFusion's SDK components (LabFusion.Marrow.Integration) that content such as an
// avatar carries on named objects: an event and a Vector3 value sent to the other players. Here a
// send is counted and raises a C# event the host can watch.
using System;
using UnityEngine;

namespace LabFusion.Marrow.Integration
{
    public class RPCEvent : MonoBehaviour
    {
        public int Invocations { get; private set; }

        public event Action OnInvoked;

        public void Invoke()
        {
            Invocations++;
            OnInvoked?.Invoke();
        }
    }

    public class RPCVector3 : MonoBehaviour
    {
        /// <summary>The last value set.</summary>
        public Vector3 Value { get; private set; }

        public int Sets { get; private set; }

        public event Action<Vector3> OnValueSet;

        public void SetValue(Vector3 value)
        {
            Value = value;
            Sets++;
            OnValueSet?.Invoke(value);
        }
    }
}
