/*
 * Forwards hover and use on one part of a troll titan (belly, seat, or lift up or down) to the
 * TrollTitan passed to Set, which supplies the hover text and handles the action.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaponsOfMassDestruction
{
    public sealed class TrollTitanHandle : MonoBehaviour, Hoverable, Interactable
    {
        internal enum Kind { Belly, Seat, LiftUp, LiftDown }
        private TrollTitan m_titan;
        private Kind m_kind;
        /// <summary>
        /// Until Set is called, m_titan is null: the hover text is empty and Interact does nothing.
        /// </summary>
        internal void Set(TrollTitan titan, Kind kind) { m_titan = titan; m_kind = kind; }
        public string GetHoverText()
        {
            string t = m_titan == null ? "" : m_kind == Kind.Seat ? m_titan.HoverSeat()
                : m_kind == Kind.LiftUp ? m_titan.HoverLift(true) : m_kind == Kind.LiftDown ? m_titan.HoverLift(false) : m_titan.HoverBelly();
            return Localization.instance == null ? t : Localization.instance.Localize(t);
        }
        public string GetHoverName() { return m_kind == Kind.Seat ? "Throne" : m_kind == Kind.Belly ? "Troll Titan" : "Lift"; }
        public float GetHoverOffset() { return m_kind == Kind.Belly ? 3f : 0f; }
        /// <summary>
        /// Acts only on a press, never while the key is held. A non-player user is passed on as
        /// null, and the method always returns false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!hold && m_titan != null)
            {
                if (m_kind == Kind.Seat) m_titan.UseSeat(user as Player);
                else if (m_kind == Kind.LiftUp || m_kind == Kind.LiftDown) m_titan.UseLift(user as Player, m_kind == Kind.LiftUp);
                else m_titan.UseBelly(user as Player);
            }
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
