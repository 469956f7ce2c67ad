// Stand-in for the Unity engine's Component and Behaviour: a part attached to a GameObject
// (gameObject, transform, GetComponent*) and one that can be switched off (enabled).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Component : Object
    {
        internal GameObject __go;

        public GameObject gameObject { get { return __go; } }
        public Transform transform { get { return __go != null ? __go.transform : null; } }

        public T GetComponent<T>() { return __go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return __go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return __go.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return __go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return __go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return __go.GetComponentInParent<T>(); }


        internal override void DestroyNow()
        {
            if (this is Transform && __go != null && !__go.__Destroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            __go?.__RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool __enabled = true;

        public bool enabled
        {
            get { return __enabled; }
            set
            {
                if (__enabled == value) return;
                __enabled = value;
                if (__go == null || !__go.activeInHierarchy) return;
                if (this is MonoBehaviour mb)
                {
                    if (value) mb.__Enable(); else mb.__Disable();
                }
            }
        }
        public bool isActiveAndEnabled { get { return __enabled && __go != null && __go.activeInHierarchy; } }
    }
}
