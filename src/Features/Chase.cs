/*
 * Moves the local player's view camera behind and above their avatar as a third-person view,
 * toggled by a bound key or forced while CarryOnBack.MeOnBack holds. Attach hooks the game's
 * CameraPosition.Update before and after it runs and, when found, runs a step after
 * CameraBob.Update. After each camera step the camera is either pulled back along its aim, stopped
 * short of walls by a sphere cast, or put back once where the game had it. Before the next step,
 * the saved game position is restored so the game's logic starts from its own spot. The static
 * _behind flag and _gameSpot carry this state between the hooks.
 */
using System;
using BepInEx;
using AllInOneHost.Game;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AllInOneHost.Features
{
    internal static class Chase
    {
        /// <summary>
        /// Radius of the sphere swept from the eye toward the wanted spot, so the lens stops before
        /// touching geometry.
        /// </summary>
        private const float LensRadius  = 0.2f;
        private const float WallGap     = 0.05f;
        private const float NearestBack = 0.1f;
        private const float SelfShown   = 0.5f;

        /// <summary>
        /// True from the first placement until Leave; while true, the prefix restores _gameSpot and
        /// the bob step cancels the bob.
        /// </summary>
        private static bool    _behind;
        private static Vector3 _gameSpot;
        private static int     _walls;
        private static bool    _shownOn;
        private static bool    _faultShown;

        internal static void Attach()
        {
            // Only these layers block the pulled-back camera.
            _walls = LayerMask.GetMask("Default", "World", "Terrain");
            Hub.Join("Third person", null, null, Pressed);
            Hooks.For("Third Person", () => Active);

            // Without this hook the lens cannot be placed, so setup stops here, although the
            // toggle and key handler are already registered.
            if (!Hooks.On(typeof(CameraPosition), "Update", typeof(Chase), nameof(BeforeCameraStep), nameof(AfterCameraStep), null))
            {
                HostPlugin.Journal.LogWarning("[cam] the game's camera step was not found; Third Person stays off.");
                return;
            }

            // Optional: third person still works without it, but the camera bob is then not
            // cancelled.
            bool bob = Hooks.On(typeof(CameraBob), "Update", typeof(Chase), null, nameof(AfterBobStep), null);
            HostPlugin.Journal.LogInfo("[cam] Third Person ready (camera hook in place, step bob "
                                     + (bob ? "held" : "not held") + ").");
        }

        internal static bool Active
        {
            get { return CarryOnBack.MeOnBack || (Opt.Me.ThirdPerson != null && Opt.Me.ThirdPerson.Value); }
        }

        private static void Pressed(KeyCode key)
        {
            KeyCode bound = Opt.Keys.ThirdPerson.Value;
            // An unbound key (None) never toggles.
            if (bound == KeyCode.None || key != bound) return;
            Opt.Me.ThirdPerson.Value = !Opt.Me.ThirdPerson.Value;
        }

        private static bool GameHasCamera(CameraPosition rig)
        {
            // The game is steering the camera itself while an override is active or its timer has
            // not run out, and third person gives way.
            return rig.overridePositionActive || rig.overridePositionTimer > 0f;
        }

        private static Camera ViewCamera()
        {
            Camera c = Camera.main;
            if (c != null) return c;

            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
                if (cams[i] != null && cams[i].name == "Camera Main") return cams[i];
            return null;
        }

        private static bool Wanted(CameraPosition rig, out PlayerAvatar me)
        {
            me = World.Me;
            if (rig == null || !Active || me == null) return false;
            // Only the locally owned, living avatar gets this view.
            if (!World.Mine(me) || World.Dead(me)) return false;
            return !GameHasCamera(rig);
        }

        private static void BeforeCameraStep(CameraPosition __instance)
        {
            try
            {
                // Put the lens back to the game's position so the game's step starts from where it
                // last placed the camera, not from the moved spot.
                if (!_behind) return;

                PlayerAvatar me;
                if (!Wanted(__instance, out me)) return;
                Camera c = ViewCamera();
                if (c != null) c.transform.localPosition = _gameSpot;
            }
            catch (Exception) { }
        }

        private static void AfterCameraStep(CameraPosition __instance)
        {
            try
            {
                PlayerAvatar me;
                bool wanted = Wanted(__instance, out me);
                Camera view = ViewCamera();

                // Once third person no longer applies (toggle off, death, override, no camera),
                // the camera is restored a single time, because Leave clears _behind.
                if (wanted && view != null)
                    PlaceBehind(me, view.transform);
                else if (_behind)
                    Leave(view);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, so a repeating error does not warn every
                // frame.
                if (_faultShown) return;
                _faultShown = true;
                HostPlugin.Journal.LogWarning("[cam] " + ex.Message);
            }
        }

        private static void PlaceBehind(PlayerAvatar me, Transform lens)
        {
            if (!_behind)
            {
                _behind = true;
                _gameSpot = lens.localPosition;
                if (!_shownOn) { _shownOn = true; HostPlugin.Journal.LogInfo("[cam] Third Person on."); }
            }

            PlayerAvatarVisuals body = me.playerAvatarVisuals;
            // Shows the player's own body at SelfShown; Leave resets it with 0.
            if (body != null) body.ShowSelfOverride(SelfShown);
            SetViewParts(me, true);
            HideArmOrb(body);

            // Saved again each frame after the game's step, so the prefix and Leave restore the
            // latest game position.
            _gameSpot = lens.localPosition;

            Vector3 lookFrom = lens.position;
            Quaternion aim = lens.rotation;

            // ThirdDistance goes back along the aim, ThirdHeight straight up in world space, and
            // ThirdOffset to the aim's right. For example, distance 2, height 0.5 and offset 0
            // with a level aim give a reach of about 2.06.
            Vector3 back = aim * Vector3.back * Opt.Me.ThirdDistance.Value
                         + Vector3.up * Opt.Me.ThirdHeight.Value
                         + aim * Vector3.right * Opt.Me.ThirdOffset.Value;
            float reach = back.magnitude;
            Vector3 ray = back.normalized;
            Vector3 rest = lookFrom + back;

            RaycastHit wall;
            // A wall hit at 1.0 leaves the lens at 0.95 along the ray, and any hit closer than
            // 0.15 still leaves it 0.1 out. Offsets under 0.01 skip the cast.
            if (reach > 0.01f && Physics.SphereCast(lookFrom, LensRadius, ray, out wall, reach, _walls, QueryTriggerInteraction.Ignore))
                rest = lookFrom + ray * Mathf.Max(NearestBack, wall.distance - WallGap);

            lens.position = rest;
        }

        private static void Leave(Camera view)
        {
            _behind = false;

            if (view != null) view.transform.localPosition = _gameSpot;

            PlayerAvatar me = World.Me;
            if (me != null)
            {
                PlayerAvatarVisuals body = me.playerAvatarVisuals;
                if (body != null) body.ShowSelfOverride(0f);
                SetViewParts(me, false);
            }
            HostPlugin.Journal.LogInfo("[cam] Third Person off.");
        }

        private static void SetViewParts(PlayerAvatar me, bool behind)
        {
            // Each part is set on its own, so a failure in one does not skip the other.
            try { if (me.physGrabber != null)        me.physGrabber.SetThirdPerson(behind); }        catch (Exception) { }
            try { if (me.flashlightController != null) me.flashlightController.SetThirdPerson(behind); } catch (Exception) { }
        }

        private static void HideArmOrb(PlayerAvatarVisuals body)
        {
            try
            {
                Transform orb = body != null && body.playerAvatarRightArm != null ? body.playerAvatarRightArm.grabberOrb : null;
                if (orb != null) orb.gameObject.SetActive(false);
            }
            catch (Exception) { }
        }

        private static void AfterBobStep(CameraBob __instance)
        {
            try
            {
                if (!_behind || __instance == null) return;

                // Cancels the bob's output and resets its transform, so the pulled-back view does
                // not sway.
                __instance.positionResult = Vector3.zero;
                __instance.rotationResult = Quaternion.identity;

                Transform rig = __instance.transform;
                rig.localPosition = Vector3.zero;
                rig.localRotation = Quaternion.identity;
            }
            catch (Exception) { }
        }
    }
}
