// Stand-in for the InControl input library's controls and enums: an InputControl is fed during a
// tick (UpdateWithValue/UpdateWithState, the largest magnitude wins) and settles on Commit, which
// gives Value, IsPressed and the edges WasPressed/WasReleased against the previous commit.
using System;

namespace InControl
{
    public enum InputControlType
    {
        None = 0,
        LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight, LeftStickButton,
        RightStickUp, RightStickDown, RightStickLeft, RightStickRight, RightStickButton,
        DPadUp, DPadDown, DPadLeft, DPadRight,
        LeftTrigger, RightTrigger, LeftBumper, RightBumper,
        Action1, Action2, Action3, Action4,
        Back, Start, Select, System, Menu,
        LeftStickX, LeftStickY, RightStickX, RightStickY, DPadX, DPadY,
    }

    public enum InputDeviceClass { Unknown, Controller, Keyboard, Mouse, Remote, FlightStick, RacingWheel }

    public enum InputDeviceStyle { Unknown, Xbox360, XboxOne, PlayStation2, PlayStation3, PlayStation4, Steam, NintendoSwitch }

    public class InputControl
    {
        float m_next;
        bool m_fed;

        public string Handle { get; private set; }
        public InputControlType Target { get; private set; }
        public float Value { get; private set; }
        public float LastValue { get; private set; }
        public bool IsPressed { get; private set; }
        public bool LastState { get; private set; }
        public bool WasPressed { get { return IsPressed && !LastState; } }
        public bool WasReleased { get { return !IsPressed && LastState; } }
        public bool HasChanged { get { return IsPressed != LastState || Value != LastValue; } }
        public ulong UpdateTick { get; private set; }

        public InputControl(string handle, InputControlType target)
        {
            Handle = handle;
            Target = target;
        }

        public void UpdateWithValue(float value, ulong updateTick, float deltaTime)
        {
            if (!m_fed || Math.Abs(value) > Math.Abs(m_next)) m_next = value;
            m_fed = true;
        }

        public void UpdateWithState(bool state, ulong updateTick, float deltaTime)
        {
            UpdateWithValue(state ? 1f : 0f, updateTick, deltaTime);
        }

        // A control not fed since the last commit reads as released.
        public void Commit(ulong updateTick)
        {
            LastValue = Value;
            LastState = IsPressed;
            Value = m_fed ? m_next : 0f;
            // IsPressed here is a fixed test of magnitude above 1e-5. InControl's own InputControl
            // instead applies its LowerDeadZone, UpperDeadZone and StateThreshold settings, which
            // this stub does not have.
            IsPressed = Math.Abs(Value) > 1e-5f;
            m_fed = false;
            m_next = 0f;
            if (Value != LastValue || IsPressed != LastState) UpdateTick = updateTick;
        }
    }
}
