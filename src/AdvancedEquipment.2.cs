/*
 * Hangs a copy of the game's "Lantern" item model from a bone on each player and lights it,
 * sharing the state through the player's ZDO. The view's owner decides whether the lantern hangs
 * and whether it is lit, then writes both as 0/1 ints that other clients read. Update checks at
 * most every 0.25 seconds, rebuilds the model through Show when the hang state or Lantern.Version
 * changes, and toggles the light object. LanternSwing replaces gravity on the lantern's physics
 * head with a force tilted sideways.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedEquipment
{
	internal sealed class HipLantern : MonoBehaviour
	{
		private static readonly int HangKey = "AE.Lantern".GetStableHashCode();
		private static readonly int LitKey = "AE.LanternLit".GetStableHashCode();
		private Player player;
		private ZNetView nview;
		private GameObject hook;
		private Transform lightRoot;
		/// <summary>
		/// Holds the Lantern.Version the current model was built with, so that a change of that
		/// value forces a rebuild.
		/// </summary>
		private int shownVersion;
		private float nextCheck;
		private void Awake() { player = GetComponent<Player>(); nview = GetComponent<ZNetView>(); }
		private void Update()
		{
			if (Time.time < nextCheck) return;
			nextCheck = Time.time + 0.25f;
			if (nview == null || !nview.IsValid()) return;
			var zdo = nview.GetZDO();
			bool on, lit;
			if (nview.IsOwner())
			{
				// Only the local player's own object can want the lantern, so any other owned
				// player object writes 0.
				on = player == Player.m_localPlayer && Wanted();
				lit = on && Dark();
				// Writes happen only when the stored value differs.
				if (zdo.GetInt(HangKey, 0) != (on ? 1 : 0)) zdo.Set(HangKey, on ? 1 : 0);
				if (zdo.GetInt(LitKey, 0) != (lit ? 1 : 0)) zdo.Set(LitKey, lit ? 1 : 0);
			}
			else { on = zdo.GetInt(HangKey, 0) != 0; lit = zdo.GetInt(LitKey, 0) != 0; }
			// A non-null hook means the model is shown; Show(false) only removes it.
			if (on != (hook != null) || Lantern.Version != shownVersion) Show(on);
			if (lightRoot != null && lightRoot.gameObject.activeSelf != lit) lightRoot.gameObject.SetActive(lit);
		}
		private bool Wanted()
		{
			if (player.IsDead() || player.IsSwimming() || player.InBed()) return false;
			return Slots.Carried().Any(it => Slots.IsLantern(it));
		}
		/// <summary>
		/// With AutoLight off, a hung lantern is lit whenever it hangs.
		/// </summary>
		private bool Dark() { return (!Lantern.AutoLight || !EnvMan.IsDaylight() ||
			player.InInterior() || player.GetCurrentBiome() == Heightmap.Biome.Mistlands); }
		private void Show(bool on)
		{
			// Clearing first keeps at most one hook per player.
			Unhang();
			shownVersion = Lantern.Version;
			if (!on || ObjectDB.instance == null) return;
			var prefab = ObjectDB.instance.GetItemPrefab("Lantern");
			var src = prefab != null ? prefab.transform.Find("attach") : null;
			var bone = FindBone();
			if (src == null || bone == null)
			{
				AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the belt lantern cannot be shown (model " + (src != null) + ", bone '" + Lantern.Bone + "' " + (bone != null) + ").");
				return;
			}
			hook = new GameObject("AE_Lantern");
			var s = bone.lossyScale;
			// Cancels the bone's world scale so the lantern keeps its size: a lossyScale of 0.01
			// gives 100, and the offset is scaled the same way to stay in world units.
			var inverse = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
			hook.transform.SetParent(bone, false);
			hook.transform.localScale = inverse;
			hook.transform.localPosition = Vector3.Scale(Lantern.Offset, inverse);
			hook.transform.localRotation = Quaternion.Euler(Lantern.Rotation);
			var body = UnityEngine.Object.Instantiate(src.gameObject, hook.transform, false);
			body.SetActive(true);
			body.transform.localPosition = Vector3.zero;
			body.transform.localRotation = Quaternion.identity;
			body.transform.localScale = src.localScale * Lantern.Scale;
			// The copy is decorative, so its colliders are turned off.
			foreach (var c in body.GetComponentsInChildren<Collider>(true)) c.enabled = false;
			var head = body.transform.Find("equiped");
			if (head != null)
			{
				head.gameObject.SetActive(true);
				var rigid = head.GetComponent<Rigidbody>();
				// Swing is added only when the head has a non-kinematic rigidbody.
				if (rigid != null && !rigid.isKinematic) { var swing = head.gameObject.AddComponent<LanternSwing>(); swing.Player = transform; swing.Hook = hook.transform; }
			}
			var flare = Find(body.transform, "flare");
			if (flare != null) flare.gameObject.SetActive(false);
			lightRoot = Find(body.transform, "Point Light");
			if (lightRoot == null) { var light = new GameObject("Point Light"); light.transform.SetParent((head != null ? head : body.transform), false); lightRoot = light.transform; }
			// Strips scripts from the light object so that only the settings below control it.
			foreach (var m in lightRoot.GetComponents<MonoBehaviour>()) UnityEngine.Object.Destroy(m);
			var torchLight = lightRoot.GetComponent<Light>() ?? lightRoot.gameObject.AddComponent<Light>();
			torchLight.type = LightType.Point; torchLight.range = 8f; torchLight.intensity = 1.5f;
			torchLight.color = new Color(1f, 0.78f, 0.29f); torchLight.shadows = LightShadows.Soft; torchLight.enabled = true;
			// Starts dark; Update switches it on from the lit flag.
			lightRoot.gameObject.SetActive(false);
		}
		private Transform FindBone()
		{
			var vis = player.GetVisEquipment();
			var exact = (vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.bones : new Transform[0])
				.FirstOrDefault(b => b != null && b.name == Lantern.Bone);
			// Prefers a body-model bone with the exact name, then falls back to a search under the
			// player.
			return exact != null ? exact : Find(transform, Lantern.Bone);
		}
		/// <summary>
		/// Depth-first search of descendants only; the first match in child order wins.
		/// </summary>
		private static Transform Find(Transform root, string name)
		{
			foreach (Transform t in root)
			{
				if (t.name == name) return t;
				var hit = Find(t, name);
				if (hit != null) return hit;
			}
			return null;
		}
		private void Unhang()
		{
			// Dropping lightRoot stops Update from toggling a destroyed light.
			lightRoot = null;
			if (hook != null) { UnityEngine.Object.Destroy(hook); hook = null; }
		}
		private void OnDestroy() { Unhang(); }
	}

	internal sealed class LanternSwing : MonoBehaviour
	{
		internal Transform Player, Hook;
		private Rigidbody body;
		private void Awake() { body = GetComponent<Rigidbody>(); }
		private void FixedUpdate()
		{
			if (body == null || body.isKinematic || Player == null || Hook == null) return;
			// A Tilt of zero or less keeps normal gravity; otherwise gravity is replaced by a
			// force of the same size tilted Tilt degrees.
			body.useGravity = Lantern.Tilt <= 0f;
			if (Lantern.Tilt <= 0f) return;
			float side = Mathf.Sign(Vector3.Dot(Hook.position - Player.position, Player.right));
			float angle = Lantern.Tilt * Mathf.Deg2Rad;
			// With Tilt 30 and g 9.81, this gives about 8.50 downward and 4.91 toward the side the
			// hook is on.
			body.AddForce((Physics.gravity.magnitude * (Mathf.Cos(angle) * Vector3.down + Mathf.Sin(angle) * side * Player.right)), ForceMode.Acceleration);
		}
	}
}
