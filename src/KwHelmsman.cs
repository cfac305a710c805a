using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    // Drives the local player's body at a ship's helm or a deck wheel, and poses the
    // hands of whoever is seen steering it.
    public sealed class KwHelmsman : MonoBehaviour
    {
        /// <summary>
        /// Only one helm at a time is the local player's; taking another lets go of this one first.
        /// </summary>
        public static KwHelmsman Mine { get; private set; }
        public bool Steers
        {
            get { return helm != null && grip != null; }
        }

        // A deck wheel: the wheel itself reports who steers it.
        public static void OnWheel(KwWheelHelm wheel, UnityEngine.Transform turning)
        {
            // With no graphics device nothing is drawn, so no helmsman is made.
            if (Headless)
            {
                return;
            }
            // The wheel keeps one helmsman; a second report reuses it and swaps its grip.
            KwHelmsman made = wheel.GetComponent<KwHelmsman>()
                ?? wheel.gameObject.AddComponent<KwHelmsman>();
            made.dock = wheel;
            made.grip = new KwWheelGrip(turning, null);
        }

        // A ship's helm; without a grip there is nothing to hold and the helmsman goes.
        public static void OnShip(ShipControlls helm, IKwHelmGrip grip)
        {
            KwHelmsman made = helm.GetComponent<KwHelmsman>();
            if (grip == null || Headless)
            {
                if (made != null)
                {
                    Object.Destroy(made);
                }
                return;
            }
            // A new grip clears the last steersman and pose, so the next look poses afresh.
            KwHelmsman man = made ?? helm.gameObject.AddComponent<KwHelmsman>();
            man.helm = helm;
            man.grip = grip;
            man.tried = null;
            man.pose = null;
        }

        private ShipControlls helm;
        private KwWheelHelm dock;
        private IKwHelmGrip grip;
        private KwHelmPose pose;
        private Player tried;
        private float weight;
        private float lookAt;
        private bool holding;
        private bool broken;
        /// <summary>
        /// Who steers is looked up four times a second, not every frame.
        /// </summary>
        private const float LookEvery = 0.25f;
        /// <summary>
        /// The hand weight moves at most this much per second: 0 to 1 takes about a sixth of a
        /// second.
        /// </summary>
        private const float Ease = 6f;
        private const float Reached = 0.75f; // hands fully on the grip within this
        private const float Beyond = 1.2f; // lets go past this
        private const float Shoulders = 1.47f; // shoulder height above the feet
        private const float ShoulderHalf = 0.2f;
        private static readonly bool Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public KwHelmFeet Feet
        {
            get;
        } = new KwHelmFeet();

        // True while the given character is the local player steering this helm.
        public bool Walking(Character character)
        {
            return grip != null && helm != null && character == Player.m_localPlayer
                && Player.m_localPlayer.GetDoodadController() == helm;
        }

        // The body keeps to the grip's standing point on the ship.
        public void Steer(Player me)
        {
            Feet.Steer(helm.m_ship.transform, grip.Stand, grip.Crowded(me), me);
        }
        // The body turns toward the grip's bow.
        public float Face(Player me, float dt)
        {
            return Feet.Face(grip.Bow, me, dt);
        }
        // The local player takes this helm, letting go of any other first.
        public void Take(Player me)
        {
            // The other helm lets go first, so its colliders come back and its hand items show
            // again.
            if (Mine != null && Mine != this)
            {
                Mine.LetGo(me);
            }
            // A seated or otherwise attached player is released before the doodad control starts.
            if (me.IsAttached())
            {
                me.AttachStop();
            }
            me.StartDoodadControl(helm);
            Feet.Start(helm.m_ship.transform, me);
            // Hiding items and ignoring colliders is done once per take; taking the same helm
            // again skips it.
            if (Mine != this)
            {
                me.HideHandItems(false, false);
                Collide(me, false);
            }
            Mine = this;
            // Zero makes the next tick look for the steersman at once.
            lookAt = 0f;
        }
        // A pass already running is not entered again.
        private void Update()
        {
            if (broken)
            {
                return;
            }
            // The flag is raised around the guarded run, so a tick that calls back into Update
            // does nothing.
            broken = true;
            PatchGuard.Guard.Run("Broadside helmsman", h => h.Tick(), this);
            broken = false;
        }
        private void Tick()
        {
            if (Mine == this)
            {
                Watch();
            }
            // Watch runs every frame; the rest waits for the next look.
            if (UnityEngine.Time.time < lookAt)
            {
                return;
            }
            lookAt = UnityEngine.Time.time + LookEvery;
            Player found = Who();
            holding = found != null;
            // The same steersman seen again keeps its pose and eased weight; only a new one resets
            // them.
            if (found == null || found == tried)
            {
                return;
            }
            Player met = found;
            KwHelmPose posed = KwHelmPose.Of(found);
            tried = met;
            pose = posed;
            weight = 0f;
            // A new steersman makes the grip pick its hands afresh.
            grip?.Reset();
        }
        private Player Who()
        {
            Player me = Player.m_localPlayer;
            if (dock != null)
            {
                // A wheel reports whether the local player steers it, or names the steersman.
                return dock.Steering ? me : Named(dock.Helmsman, me);
            }
            // While the local player holds this helm, the remote lookup is skipped.
            if (helm == null || Mine == this)
            {
                return Mine == this ? me : null;
            }
            long id = helm.GetUser();
            // A user who is not aboard the ship is not posed.
            if (id == 0 || !helm.m_ship.IsPlayerInBoat(id))
            {
                return null;
            }
            Player found = Player.GetPlayer(id);
            // The local player is never found by the remote lookup; only Mine poses them.
            return found != me ? found : null;
        }
        private static Player Named(ZDOID id, Player me)
        {
            if (id.IsNone() || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject got = ZNetScene.instance.FindInstance(id);
            Player found = got != null ? got.GetComponent<Player>() : null;
            return found != me ? found : null;
        }
        // Poses after the animator has placed the frame.
        private void LateUpdate()
        {
            if (broken || pose == null || grip == null)
            {
                return;
            }
            broken = true;
            PatchGuard.Guard.Run("Broadside helmsman pose", h => h.Pose(), this);
            broken = false;
        }
        private void Pose()
        {
            Player player = pose.Player;
            if (player == null)
            {
                pose = null;
                tried = null;
                return;
            }
            KwHelmHold hold = grip.Hold(player, UnityEngine.Time.deltaTime);
            // A steersman whose hands cannot reach the grip eases the hands off instead of
            // stretching.
            float goal = holding ? Near(player.transform, hold) : 0f;
            weight = Mathf.MoveTowards(weight, goal, Ease * UnityEngine.Time.deltaTime);
            if (weight > 0.001f)
            {
                pose.Pose(hold, weight);
            }
            else if (!holding)
            {
                // The pose is dropped only once the hands have eased fully off and nobody steers.
                pose = null;
                tried = null;
            }
        }
        private static float Near(UnityEngine.Transform body, KwHelmHold hold)
        {
            Vector3 head = body.position + body.up * Shoulders;
            float far = 0f;
            if (hold.Left != null)
            {
                far = Mathf.Max(far, (hold.Left.Value - head).magnitude);
            }
            if (hold.Right != null)
            {
                far = Mathf.Max(far, (hold.Right.Value - head).magnitude);
            }
            // Hands within 0.95 m of the shoulders (0.75 plus 0.2) hold fully; past 1.4 m they let
            // go. Example: far 1.175 gives half the weight.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Reached, Beyond, far - ShoulderHalf));
        }
        private void Watch()
        {
            // No local player, or one controlling something else, has let go.
            Player me = Player.m_localPlayer;
            // Called every frame while this helm is Mine; a missing player still clears Mine.
            if (me == null || me.GetDoodadController() != (UnityEngine.Component)helm)
            {
                LetGo(me);
            }
        }
        private void LetGo(Player me)
        {
            Mine = null;
            lookAt = 0f;
            if (me == null)
            {
                return;
            }
            // Undoes the hiding and collider changes Take made.
            me.ShowHandItems(false, false);
            Collide(me, true);
        }
        // Death, unload, or the ship going away: the steering is over.
        private void OnDestroy()
        {
            if (Mine == this)
            {
                LetGo(Player.m_localPlayer);
            }
        }
        // While steering, the grip's colliders are ignored so the body is not pushed
        // off them; letting go restores them.
        private void Collide(Player me, bool collide)
        {
            if (me.m_collider == null || grip == null)
            {
                return;
            }
            foreach (Collider part in grip.Parts.GetComponentsInChildren<Collider>(true))
            {
                Physics.IgnoreCollision(me.m_collider, part, !collide);
            }
        }
    }

    // While the local player controls one of our hulls, the sailing camera may pull
    // back further: at least twice the game's distance, or more for a long hull.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class KwHelmView
    {
        private const float Times = 2f;
        private const float Lengths = 1.5f;
        private static float gameBoat = -1f;
        [HarmonyPrefix]
        private static void Prefix(GameCamera __instance)
        {
            PatchGuard.Guard.Run("Broadside helm view", Stretch, __instance);
        }
        private static void Stretch(GameCamera camera)
        {
            if (gameBoat < 0f)
            {
                gameBoat = camera.m_maxDistanceBoat;
            }
            Ship ship = Player.m_localPlayer != null ? Player.m_localPlayer.GetControlledShip() : null;
            KwShipBody body = ship != null ? ship.GetComponent<KwShipBody>() : null;
            float length = body != null && body.Hull != null ? body.Hull.Length : 0f;
            // Example: a game distance of 6 and a 10 m hull give max(12, 15) = 15. The game's own
            // value is read once and restored off our hulls.
            camera.m_maxDistanceBoat = body != null
                ? Mathf.Max(gameBoat * Times, length * Lengths)
                : gameBoat;
        }
    }

}
