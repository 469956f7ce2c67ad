using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Net
{
    /// <summary>
    /// Where the host's simulation has one guest-driven player, with the movement constants the
    /// guest needs to replay its own newer input from there. Sent in every snapshot header.
    /// </summary>
    public sealed class PredictionAnchor
    {
        public int Player;          // game player id
        public int RemoteSlot;      // the guest's input slot driving it (4 = keyboard and mouse)
        public Vector2 Pos, Vel, Face;
        public float SpeedMax, Accel, AccelRev, Decel, Friction, InputMul, AnimTagVel;
        public int Flags;           // 1 can move, 2 alive, 4 free move animation, 8 paused
        public float FixedDt;
        public float ApplyDelay;    // host frame time between receiving input and simulating it
        public int CameraId;        // camera entity of the game camera
        public float AimOffsetY;
        public float MouseEdge;     // screen-width fraction at each side that counts as full push
        public float FreeLeft, FreeRight, FreeDown, FreeUp;

        public bool CanMove { get { return (Flags & 1) != 0; } }
        public bool MoveFree { get { return (Flags & 4) != 0; } }
        public bool Paused { get { return (Flags & 8) != 0; } }

        public void Write(ByteWriter w)
        {
            w.U8(Player); w.U8(RemoteSlot);
            w.Vec2(Pos); w.Vec2(Vel); w.Vec2(Face);
            w.F32(SpeedMax); w.F32(Accel); w.F32(AccelRev); w.F32(Decel); w.F32(Friction); w.F32(InputMul); w.F32(AnimTagVel);
            w.U8(Flags);
            w.F32(FixedDt); w.F32(ApplyDelay);
            w.VarU((uint)CameraId);
            w.F32(AimOffsetY); w.F32(MouseEdge);
            w.F32(FreeLeft); w.F32(FreeRight); w.F32(FreeDown); w.F32(FreeUp);
        }

        public static PredictionAnchor Read(ByteReader r)
        {
            var a = new PredictionAnchor();
            a.Player = r.U8(); a.RemoteSlot = r.U8();
            a.Pos = r.Vec2(); a.Vel = r.Vec2(); a.Face = r.Vec2();
            a.SpeedMax = r.F32(); a.Accel = r.F32(); a.AccelRev = r.F32(); a.Decel = r.F32(); a.Friction = r.F32(); a.InputMul = r.F32(); a.AnimTagVel = r.F32();
            a.Flags = r.U8();
            a.FixedDt = r.F32(); a.ApplyDelay = r.F32();
            a.CameraId = (int)r.VarU();
            a.AimOffsetY = r.F32(); a.MouseEdge = r.F32();
            a.FreeLeft = r.F32(); a.FreeRight = r.F32(); a.FreeDown = r.F32(); a.FreeUp = r.F32();
            return a;
        }
    }
}
