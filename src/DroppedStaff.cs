/*
 * Gives each Rocket Staff lying in the world a script with two jobs. While the script's owner
 * holds the networked record, it checks every two seconds whether the staff lies in the Ocean; if
 * so, the staff splashes, nearby players get a message, and the staff is destroyed. StandNew
 * spawns a staff upright and marks its record with the current world session. Begin and Update
 * compare that mark with the live session, so a staff stands only in the session that made it.
 * Touching or striking it clears the mark, which makes every peer release it to fall. For three
 * seconds afterwards it cannot be picked up automatically.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // The staff's world side: the sea takes a staff that lies in the Ocean, and a delivered staff
    // stands upright until it is touched or struck.
    public sealed class DroppedStaff : MonoBehaviour
    {
        private const float OceanFirstCheck = 0.6f;
        private const float OceanCheckSeconds = 2f;
        private const string SplashName = "fx_float_hitwater";
        private const float SeaMessageRange = 30f;
        internal const string SeaMessage = "The sea takes the staff.";
        private const float FootBelowOrigin = 0.9f;
        private const float StandSink = 0.06f;
        private const float TouchRadius = 0.8f;
        private const float TouchReach = 2.5f;
        private const float StandGrace = 0.75f;
        private const float HitSpeed = 1.5f;
        private const float TipTurn = 1.6f;
        private const float TipShove = 0.4f;
        private const float TipQuiet = 3f;
        /// <summary>
        /// Shared by all staffs, so Warn reports only the first failure in the whole process.
        /// </summary>
        private static bool s_warned;
        private ZNetView m_view;
        private ItemDrop m_drop;
        private Rigidbody m_body;
        /// <summary>
        /// The body's constraints as they were at Awake, restored whenever Hold lets go.
        /// </summary>
        private RigidbodyConstraints m_constraintsWere;
        private bool m_begun;
        private bool m_standing;
        private bool m_held;
        private float m_stoodAt;
        private float m_quietUntil;
        /// <summary>
        /// The drop's own auto-pickup setting, saved by Begin, put back by Update once the quiet
        /// time after a fall has passed.
        /// </summary>
        private bool m_autoPickupWas = true;
        // The staff's foot sits this far off the object's axis.
        private static readonly Vector3 FootOffAxis = new Vector3(0.066f, 0.014f, 0f);
        /// <summary>
        /// Key on the staff's networked record; it holds the session that stood the staff up, or 0
        /// once it has been tipped.
        /// </summary>
        private static readonly int s_standsKey = "wmd_staff_stands".GetStableHashCode();

        /// <summary>
        /// Puts the script on the prefab's root, so every staff instantiated from it carries it.
        /// </summary>
        internal static void Hang(GameObject staff_prefab)
        {
            try
            {
                if (staff_prefab == null || staff_prefab.GetComponent<ItemDrop>() == null || staff_prefab.GetComponent<ZNetView>() == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] the staff's prefab is not an item of the world: the sea will not take a staff and a delivered one will not stand.");
                    return;
                }
                if (staff_prefab.GetComponent<DroppedStaff>() != null) { return; }
                // A live object would run Awake on AddComponent at once. Only an inactive prefab
                // passes the script on through instantiation alone.
                if (staff_prefab.activeInHierarchy)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] the staff's prefab is a live object in the scene: its world script is left off (the sea will not take a staff and a delivered one will not stand).");
                    return;
                }
                staff_prefab.AddComponent<DroppedStaff>();
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Summon] every Rocket Staff that lies in the world carries its script (on the prefab's root: not on what a hand, a back or a stand shows): the sea takes one dropped in the Ocean, and a delivered one stands until it is touched.");
            }
            catch (Exception error)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] the staff's world script could not be put on its prefab (" + error.GetType().Name + ": " + error.Message + "): the sea will not take a staff and a delivered one will not stand.");
            }
        }
        /// <summary>
        /// Returns false only when no staff could be made. True with a warning note means a plain
        /// staff was left that will simply fall.
        /// </summary>
        internal static bool StandNew(Vector3 spot, Vector3 toward, bool big, out string note)
        {
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Content.NameOf(big)) : null;
                if (prefab == null || ZNet.instance == null) { note = "the world does not know the Rocket Staff"; return false; }
                toward.y = 0f;
                // A straight-down or zero direction has no horizontal part, so forward is used
                // instead.
                toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : Vector3.forward;
                // The object's forward axis points up, making its local z the staff's length.
                Quaternion rotation = Quaternion.LookRotation(Vector3.up, Vector3.Cross(toward, Vector3.up));
                // Worked through: Update places the foot at local (0.066, 0.014, -0.9). Rotated,
                // that is rotation*FootOffAxis minus 0.9 up. Added to this origin, the foot lands
                // at spot minus 0.06 up, sunk StandSink into the ground.
                Vector3 origin = spot + Vector3.up * (FootBelowOrigin - StandSink) - rotation * FootOffAxis;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, origin, rotation);
                ItemDrop drop = instance.GetComponent<ItemDrop>();
                if (drop != null) { ItemDrop.OnCreateNew(drop, false); }       // its uid, its exact durability
                DroppedStaff sentry = instance.GetComponent<DroppedStaff>();
                ZNetView view = instance.GetComponent<ZNetView>();
                // Without the script or a valid record there is nothing to mark, so the staff
                // stays unheld.
                if (sentry == null || view == null || !view.IsValid())
                {
                    note = "left on the spot as an ordinary staff (" + (sentry == null ? "its world script is not on the prefab" : "it has no record") + "): it will fall over";
                    return true;
                }
                // The mark must be written before TakeUp. Awake already ran Begin during
                // Instantiate and saw no mark, so TakeUp is called here directly.
                view.GetZDO().Set(s_standsKey, WorldSession());
                sentry.Begin();
                sentry.TakeUp();
                note = string.Format(CultureInfo.InvariantCulture,
                    "standing upright, its foot {0:0.00} m in the ground, the figure on its head turned to ({1:0.00}, {2:0.00}); held by its owner's frozen body, marked with this world's session",
                    StandSink, toward.x, toward.z);
                return true;
            }
            catch (Exception error) { note = "it could not be made (" + error.GetType().Name + ": " + error.Message + ")"; return false; }
        }
        private void Awake()
        {
            m_view = GetComponent<ZNetView>();
            m_drop = GetComponent<ItemDrop>();
            m_body = GetComponent<Rigidbody>();
            if (m_body != null) { m_constraintsWere = m_body.constraints; }
            // Update and FixedUpdate stay off until TakeUp turns them on.
            enabled = false;
            Begin();
            // A record that is not valid yet gets one retry; if it still fails, this staff is
            // never watched by the sea.
            if (!m_begun) { Invoke("Begin", 0.05f); }
        }
        private void Begin()
        {
            if (m_begun) { return; }
            try
            {
                if (m_view == null || m_drop == null || !m_view.IsValid()) { return; }
                m_begun = true;
                m_autoPickupWas = m_drop.m_autoPickup;
                // The random extra delay of up to half a second spreads the checks of staffs
                // loaded together.
                InvokeRepeating("LookAtTheSea", OceanFirstCheck + UnityEngine.Random.value * 0.5f, OceanCheckSeconds);
                if (Stands()) { TakeUp(); }
            }
            catch (Exception error) { Warn("could not be set up", error); }
        }
        private void LookAtTheSea()
        {
            try
            {
                // Only the owner decides, so a staff is removed once, not by every peer that sees
                // it.
                if (m_view == null || !m_view.IsValid() || !m_view.IsOwner()) { return; }
                WorldGenerator generator = WorldGenerator.instance;
                Vector3 position = base.transform.position;
                if (generator == null || Character.InInterior(position)) { return; }
                if (SummonRules.SeaTakes(true, generator.GetBiome(position) == Heightmap.Biome.Ocean))
                { TakenByTheSea(position); }
            }
            catch (Exception error)
            {
                // A failing check stops the repeating call for good rather than failing every two
                // seconds.
                CancelInvoke("LookAtTheSea");
                Warn("could not ask where it lies, and is no longer watched by the sea", error);
            }
        }
        // The sea has taken this staff: a splash where it lay, a message to the players nearby,
        // and it is removed from the world.
        private void TakenByTheSea(Vector3 at)
        {
            CancelInvoke("LookAtTheSea");
            string splash = "none (the game has no 'fx_float_hitwater')";
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SplashName) : null;
                if (prefab != null)
                {
                    // The splash is raised to the water surface when the staff lies below it.
                    // Without a zone system the staff's own height is used.
                    float sea_level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
                    UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, Mathf.Max(at.y, sea_level), at.z), Quaternion.identity);
                    splash = SplashName;
                }
            }
            catch (Exception error) { splash = "failed (" + error.GetType().Name + ")"; }
            int told = 0;
            try
            {
                // Only players known to this peer are checked, each within 30 m of where the staff
                // lay.
                foreach (Player nearby in Player.GetAllPlayers())
                {
                    if (nearby != null && Vector3.Distance(nearby.transform.position, at) <= SeaMessageRange)
                    { nearby.Message(MessageHud.MessageType.Center, SeaMessage, 0, null); told++; }
                }
            }
            catch (Exception) { }
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[Summon] the sea took a Rocket Staff at ({0:0.0}, {1:0.0}, {2:0.0}): it lay in the Ocean{3}; splash={4}; players told={5}; removed from the world for every peer",
                at.x, at.y, at.z, m_standing ? " (standing)" : "", splash, told));
            m_standing = false;
            enabled = false;
            // Removed through ZNetScene rather than Unity's Destroy, so the networked object goes
            // too.
            if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(gameObject); }
        }
        /// <summary>
        /// The server uses its ZDOMan session id and a client uses the server peer's uid, so both
        /// sides of one session agree. Without a network, or with no server peer, the result is 0.
        /// </summary>
        private static long WorldSession()
        {
            ZNet net = ZNet.instance;
            if (net == null) { return 0L; }
            if (net.IsServer()) { return ZDOMan.GetSessionID(); }
            ZNetPeer server = net.GetServerPeer();
            if (server == null) { return 0L; }
            return server.m_uid;
        }
        private bool Stands()
        {
            if (m_view == null || !m_view.IsValid()) { return false; }
            long markedSession = m_view.GetZDO().GetLong(s_standsKey, 0L);
            // A mark of 0 never counts. A mark from another session no longer matches, so a staff
            // saved standing falls in the next session.
            return markedSession != 0L && markedSession == WorldSession();
        }
        private void TakeUp()
        {
            if (m_standing) { return; }
            m_standing = true;
            m_stoodAt = Time.time;
            // Auto-pickup is off while standing, so a player who walks up tips the staff instead
            // of taking it.
            if (m_drop != null) { m_drop.m_autoPickup = false; }
            enabled = true;
            // Only the owner freezes the body; other peers receive its position from the owner.
            Hold(m_view != null && m_view.IsOwner());
        }
        private void Hold(bool hold)
        {
            // A repeated call with the same state changes nothing, so the saved constraints are
            // not overwritten.
            if (m_body == null || hold == m_held) { return; }
            m_held = hold;
            m_body.constraints = hold ? RigidbodyConstraints.FreezeAll : m_constraintsWere;
            if (hold)
            {
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }
        }
        private void FixedUpdate()
        {
            // Ownership can move between peers, so the freeze is re-decided on every physics step.
            if (m_standing) { Hold(m_view != null && m_view.IsValid() && m_view.IsOwner()); }
        }
        private void Update()
        {
            try
            {
                if (!m_standing)
                {
                    // After a fall the script stays on until the quiet time ends, then restores
                    // auto-pickup and turns itself off.
                    if (Time.time >= m_quietUntil)
                    {
                        if (m_drop != null) { m_drop.m_autoPickup = m_autoPickupWas; }
                        enabled = false;
                    }
                    return;
                }
                // A mark cleared by another peer's Tip makes this peer release the staff too.
                if (!Stands()) { Fallen(); return; }
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || Time.time - m_stoodAt < StandGrace) { return; }
                // Measured from the staff's foot, so the result points from the player to the
                // foot.
                Vector3 away = base.transform.TransformPoint(new Vector3(FootOffAxis.x, FootOffAxis.y, -FootBelowOrigin)) - player.transform.position;
                float height = away.y;
                away.y = 0f;
                // Example: a player 0.5 m east and 1 m below the foot gives 0.25 ≤ 0.64 and 1 ≤
                // 2.5, so the staff tips away, westward.
                if (away.sqrMagnitude <= TouchRadius * TouchRadius && Mathf.Abs(height) <= TouchReach)
                { Tip(away, "touched by " + player.GetPlayerName()); }
            }
            catch (Exception error)
            {
                Warn("failed while it stood, and is an ordinary staff from here on", error);
                Fallen();
            }
        }
        private void OnCollisionEnter(Collision hit)
        {
            try
            {
                if (!m_standing || hit == null || Time.time - m_stoodAt < StandGrace || m_view == null || !m_view.IsValid() || !m_view.IsOwner()) { return; }
                Rigidbody other = hit.rigidbody;
                // Terrain and static colliders have no rigidbody, and kinematic or slow bodies are
                // ignored. Only a moving, physically driven body at 1.5 m/s or more relative to
                // the staff tips it.
                if (other == null || other.isKinematic || hit.relativeVelocity.magnitude < HitSpeed) { return; }
                Tip(base.transform.position - other.worldCenterOfMass, "struck by " + other.name);
            }
            catch (Exception error) { Warn("failed when something struck it", error); }
        }
        private void Tip(Vector3 away, string why)
        {
            if (!m_standing) { return; }
            bool owned = false;
            if (m_view != null && m_view.IsValid())
            {
                // Ownership is claimed before the mark is cleared. If the claim does not take
                // effect at once, owned stays false and the owner's peer does the falling.
                m_view.ClaimOwnership();
                m_view.GetZDO().Set(s_standsKey, 0L);
                owned = m_view.IsOwner();
            }
            // Fallen comes first: Hold(false) releases the frozen constraints, which would
            // otherwise swallow the velocities set below.
            Fallen();
            away.y = 0f;
            // When the push has no horizontal part, the staff's own right axis, flattened, is
            // used.
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.ProjectOnPlane(base.transform.right, Vector3.up).normalized;
            if (m_body != null)
            {
                m_body.useGravity = true;
                m_body.WakeUp();
                // The spin axis is up × away, so the staff's top turns toward away. For unit
                // vectors at right angles, (up × away) × up = away.
                m_body.angularVelocity = Vector3.Cross(Vector3.up, away) * TipTurn;
                m_body.linearVelocity = away * TipShove;
            }
            Vector3 at = base.transform.position;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[Summon] the standing staff at ({0:0.0}, {1:0.0}, {2:0.0}) fell over: {3}; pushed toward ({4:0.00}, {5:0.00}), record {6}; it is picked up automatically again after {7:0.#} s",
                at.x, at.y, at.z, why, away.x, away.z, owned ? "taken by this peer" : "NOT owned by this peer (it falls when its owner lets it)", TipQuiet));
        }
        private void Fallen()
        {
            m_standing = false;
            // Starts the three-second window in which Update keeps auto-pickup off.
            m_quietUntil = Time.time + TipQuiet;
            Hold(false);
        }
        private void Warn(string what, Exception error)
        {
            if (s_warned) { return; }
            s_warned = true;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] a Rocket Staff in the world " + what + " (" + error.GetType().Name + ": " + error.Message + "). Said once.");
        }
    }
}
