using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Aiming by a click on the large map, as the troll submarine does it: the large map is
    /// opened here, a left click that did not drag picks the spot under the cursor, and only the
    /// map opened here is closed again.
    /// </summary>
    internal sealed class MapAim
    {
        private bool m_clickArmed;
        private Vector3 m_clickFrom;

        /// <summary>The large map is open, and it was opened here.</summary>
        public bool Ours { get; private set; }

        /// <summary>Opens the large map, unless a map is already open.</summary>
        public void Open()
        {
            if (Ours || Minimap.instance == null || Minimap.IsOpen())
            {
                return;
            }
            Take();
        }

        /// <summary>Opens the large map for a pick, also when the player already has it open.</summary>
        public void Take()
        {
            if (Minimap.instance == null)
            {
                return;
            }
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            TrollSub.ClearMapDrag();
            Ours = Minimap.IsOpen();
            m_clickArmed = false;
        }

        /// <summary>Back to the small map, only when the large one was opened here.</summary>
        public void Close()
        {
            if (!Ours)
            {
                return;
            }
            Ours = false;
            m_clickArmed = false;
            if (Minimap.instance != null && Minimap.IsOpen())
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }
            TrollSub.ClearMapDrag();
        }

        /// <summary>
        /// Called every frame while the map is ours: true with the spot on the ground when a
        /// click picked one this frame.
        /// </summary>
        public bool Step(out Vector3 picked)
        {
            picked = Vector3.zero;
            if (!Ours)
            {
                return false;
            }
            // A map closed by something else is let go of here.
            if (!Minimap.IsOpen())
            {
                Ours = false;
                return false;
            }
            TrollSub.ForgetMapClick();
            if (ZInput.GetMouseButtonDown(0))
            {
                m_clickArmed = true;
                m_clickFrom = ZInput.pointerPosition;
            }
            bool fire = ZInput.GetButtonDown("JoyAttack");
            if (m_clickArmed && ZInput.GetMouseButtonUp(0))
            {
                m_clickArmed = false;
                fire |= (ZInput.pointerPosition - m_clickFrom).magnitude <= TrollSub.ClickSlack * Screen.height / 1080f;
            }
            return fire && TrollSub.ScreenToWorld(out picked);
        }
    }
}
