using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // Carrier facts: the cast of the build, the approved picks and their grid order.
    public static class MM2Roster
    {
        static readonly CarrierKind[] all = (CarrierKind[])Enum.GetValues(typeof(CarrierKind));

        // The crew grid holds three rows of three, so nine kinds are approved.
        public static readonly CarrierKind[] Selectable =
        {
            CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo,
            CarrierKind.Zip, CarrierKind.Tuck, CarrierKind.Dot,
            CarrierKind.Coil, CarrierKind.Comet, CarrierKind.Fold
        };

        public static IEnumerable<CarrierKind> All { get { return all; } }

        public static bool Approved(CarrierKind kind) { return Array.IndexOf(Selectable, kind) >= 0; }

        // Every approved carrier ships in the build.
        public static bool Available(CarrierKind kind) { return Approved(kind); }

        // Model height in world units before the camera's carrier scale.
        public static float Height(CarrierKind kind) { return 2.2f; }

        // Art is not part of the build; the menu draws the card without a picture.
        public static Texture2D Preview(CarrierKind kind) { return null; }

        // Steps through the grid order and stops at its ends; an unapproved kind starts from the first.
        public static CarrierKind MoveFocus(CarrierKind from, int step)
        {
            int at = Array.IndexOf(Selectable, from);
            if (at < 0) return Selectable[0];
            return Selectable[Mathf.Clamp(at + step, 0, Selectable.Length - 1)];
        }
    }
}
