// Stand-in for the InControl input library's devices and manager: an InputDevice holds controls
// added by type, is fed by its (virtual) Update and settled by Commit; InputManager keeps the
// attached devices (`devices`, and the `Devices` view the game reads), the tick, and the per-frame
// UpdateDevices/CommitDevices that the game calls. StandInPad is the launcher's stand-in controller:
// idle unless a test Sets a control, and it prints the rumble it is given.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace InControl
{
    /// <summary>
    /// Keeps each control in an array slot indexed by its InputControlType, so a type holds at most
    /// one control and adding it again replaces the old one. A frame runs
    /// InputManager.UpdateDevices, where a subclass such as StandInPad feeds values, and then
    /// CommitDevices, which commits every control and stamps LastChangeTick when one changed on
    /// that tick.
    /// </summary>
    public class InputDevice
    {
        readonly InputControl[] m_controls = new InputControl[Enum.GetValues(typeof(InputControlType)).Length];

        public string Name { get; protected set; }
        public string Meta { get; protected set; }
        public int SortOrder { get; protected set; }
        public InputDeviceClass DeviceClass { get; protected set; }
        public InputDeviceStyle DeviceStyle { get; protected set; }
        public bool IsAttached { get; private set; }
        public ulong LastChangeTick { get; private set; }

        public InputDevice() : this("") { }
        public InputDevice(string name) : this(name, false) { }
        public InputDevice(string name, bool hasSettings)
        {
            Name = name;
            Meta = "";
            SortOrder = int.MaxValue;
        }

        public InputControl AddControl(InputControlType controlType, string handle)
        {
            InputControl c = new InputControl(handle, controlType);
            m_controls[(int)controlType] = c;
            return c;
        }

        public InputControl GetControl(InputControlType controlType)
        {
            int i = (int)controlType;
            // A type that was never added gives null here, and so do Action1 to Action4, unlike
            // InControl, which returns its InputControl.Null placeholder.
            return i >= 0 && i < m_controls.Length ? m_controls[i] : null;
        }

        public InputControl Action1 { get { return GetControl(InputControlType.Action1); } }
        public InputControl Action2 { get { return GetControl(InputControlType.Action2); } }
        public InputControl Action3 { get { return GetControl(InputControlType.Action3); } }
        public InputControl Action4 { get { return GetControl(InputControlType.Action4); } }

        public void UpdateWithValue(InputControlType controlType, float value, ulong updateTick, float deltaTime)
        {
            InputControl c = GetControl(controlType);
            if (c != null) c.UpdateWithValue(value, updateTick, deltaTime);
        }

        public void UpdateWithState(InputControlType controlType, bool state, ulong updateTick, float deltaTime)
        {
            InputControl c = GetControl(controlType);
            if (c != null) c.UpdateWithState(state, updateTick, deltaTime);
        }

        public virtual void Update(ulong updateTick, float deltaTime) { }

        public void Commit(ulong updateTick, float deltaTime)
        {
            foreach (InputControl c in m_controls)
            {
                if (c == null) continue;
                c.Commit(updateTick);
                if (c.UpdateTick == updateTick && c.HasChanged) LastChangeTick = updateTick;
            }
        }

        public virtual void Vibrate(float leftMotor, float rightMotor) { }
        public void Vibrate(float intensity) { Vibrate(intensity, intensity); }

        public void OnAttached() { IsAttached = true; }
        public void OnDetached() { IsAttached = false; }
    }

    public static class InputManager
    {
        public static List<InputDevice> devices = new List<InputDevice>();
        public static ReadOnlyCollection<InputDevice> Devices = new ReadOnlyCollection<InputDevice>(devices);
        public static ulong currentTick;

        public static void AttachDevice(InputDevice inputDevice)
        {
            if (devices.Contains(inputDevice)) return;
            devices.Add(inputDevice);
            inputDevice.OnAttached();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateDevices(float deltaTime)
        {
            for (int i = 0; i < devices.Count; i++) devices[i].Update(currentTick, deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CommitDevices(float deltaTime)
        {
            for (int i = 0; i < devices.Count; i++) devices[i].Commit(currentTick, deltaTime);
        }
    }

    public class StandInPad : InputDevice
    {
        static readonly InputControlType[] s_controls =
        {
            InputControlType.LeftStickLeft, InputControlType.LeftStickRight, InputControlType.LeftStickUp, InputControlType.LeftStickDown,
            InputControlType.DPadLeft, InputControlType.DPadRight, InputControlType.DPadUp, InputControlType.DPadDown,
            InputControlType.Action1, InputControlType.Action2, InputControlType.Action3, InputControlType.Action4,
            InputControlType.Start, InputControlType.Back,
        };
        readonly Dictionary<InputControlType, float> m_levels = new Dictionary<InputControlType, float>();

        public int Number { get; private set; }
        public float LeftMotor { get; private set; }
        public float RightMotor { get; private set; }

        public StandInPad(int number) : base("Pad " + number)
        {
            Number = number;
            Meta = "Stand-in controller " + number;
            SortOrder = number;
            DeviceClass = InputDeviceClass.Controller;
            DeviceStyle = InputDeviceStyle.Xbox360;
            foreach (InputControlType t in s_controls) AddControl(t, t.ToString());
        }

        // Holds a control at a level until set again (0 releases it).
        public void Set(InputControlType control, float value) { m_levels[control] = value; }

        public override void Update(ulong updateTick, float deltaTime)
        {
            foreach (KeyValuePair<InputControlType, float> kv in m_levels) UpdateWithValue(kv.Key, kv.Value, updateTick, deltaTime);
        }

        public override void Vibrate(float leftMotor, float rightMotor)
        {
            if (leftMotor == LeftMotor && rightMotor == RightMotor) return;
            LeftMotor = leftMotor;
            RightMotor = rightMotor;
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[pad {0}] rumble {1:0.##} {2:0.##}", Number, leftMotor, rightMotor));
        }
    }
}
