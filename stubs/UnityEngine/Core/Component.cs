// Stand-in for the Unity engine's Component and Behaviour: a part attached to a GameObject
// (gameObject, transform, GetComponent*, SendMessage) and one that can be switched off (enabled).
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
        public string tag { get { return __go.tag; } set { __go.tag = value; } }
        public bool CompareTag(string tag) { return __go.CompareTag(tag); }

        public Component GetComponent(Type type) { return __go.GetComponent(type); }
        public T GetComponent<T>() { return __go.GetComponent<T>(); }
        public Component GetComponent(string type) { return __go.GetComponent(type); }
        public Component[] GetComponents(Type type) { return __go.GetComponents(type); }
        public T[] GetComponents<T>() { return __go.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { __go.GetComponents(results); }
        public Component GetComponentInChildren(Type t) { return __go.GetComponentInChildren(t); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return __go.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>() { return __go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return __go.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t) { return __go.GetComponentsInChildren(t); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return __go.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return __go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return __go.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { __go.GetComponentsInChildren(includeInactive, result); }
        public Component GetComponentInParent(Type t) { return __go.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return __go.GetComponentInParent<T>(); }
        public Component[] GetComponentsInParent(Type t) { return __go.GetComponentsInParent(t); }
        public Component[] GetComponentsInParent(Type t, bool includeInactive) { return __go.GetComponentsInParent(t, includeInactive); }
        public T[] GetComponentsInParent<T>() { return __go.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return __go.GetComponentsInParent<T>(includeInactive); }

        public void SendMessage(string methodName) { __go.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { __go.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { __go.SendMessage(methodName, value, options); }
        public void SendMessage(string methodName, SendMessageOptions options) { __go.SendMessage(methodName, options); }
        public void SendMessageUpwards(string methodName) { __go.SendMessageUpwards(methodName); }
        public void SendMessageUpwards(string methodName, object value) { __go.SendMessageUpwards(methodName, value); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) { __go.SendMessageUpwards(methodName, value, options); }
        public void BroadcastMessage(string methodName) { __go.BroadcastMessage(methodName); }
        public void BroadcastMessage(string methodName, object parameter) { __go.BroadcastMessage(methodName, parameter); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { __go.BroadcastMessage(methodName, parameter, options); }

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
