using System;
using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Presentation;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Vehicle.Unity
{
    /// <summary>
    /// Builds a low-poly, untextured, self-contained car from nothing but primitives: a rigidbody, a
    /// <see cref="VehicleController"/>, a boxy body, and four wheel meshes mounted from the
    /// same definition the suspension reads. No prefab is required; an authored visual is used
    /// when the style names one that is in the build.
    ///
    /// The car is expressed through
    /// <see cref="VehicleDefinition"/> so the unit conversion and limits are checked rather than
    /// hard-coded. Material comes from <see cref="PrototypeMaterials"/>.
    ///
    /// Everything it creates is parented under one root carrying the
    /// <c>Vehicle_</c> prefix, so teardown needs nothing but the root it keeps.
    /// </summary>
    public static class PrototypeVehicleFactory
    {
        public const string RootNamePrefix = "Vehicle_";
        public const float WheelVisualScale = 1.0f;

        public static VehicleInstance Build(
            VehicleDefinition definition,
            Vector3 position,
            Quaternion rotation,
            Transform parent = null,
            IGroundProbe groundProbe = null,
            VehicleVisualStyle visualStyle = VehicleVisualStyle.Prototype)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Validation runs before any GameObject exists, so an invalid definition throws with
            // nothing left in the scene.
            string problem = definition.Validate();
            if (problem != null)
            {
                throw new ArgumentException($"VehicleDefinition '{definition.name}' is invalid: {problem}", nameof(definition));
            }

            var instance = new VehicleInstance { Definition = definition };

            var root = new GameObject(RootNamePrefix + definition.DisplayName);
            // The root is raised by the resting height. The controller subtracts the same height
            // when it seeds its state from the transform, so the given position is where the car's
            // origin lands.
            root.transform.SetPositionAndRotation(
                position + Vector3.up * definition.RestingRootHeight, rotation);
            if (parent != null)
            {
                // Keep the world pose just set.
                root.transform.SetParent(parent, true);
            }

            instance.Root = root;

            Rigidbody body = root.AddComponent<Rigidbody>();
            body.mass = definition.Mass;

            // Gravity acts on the whole prototype, not only the driven wheels: the controller owns the
            // wheel ground response and what it applies to the body is the remainder, so gravity stays one
            // uniform centre-of-mass application ("wheel only" is out).
            body.useGravity = true;

            // The controller is configured before the visual, because the rig and the wheel
            // visuals are wired to it.
            VehicleController controller = root.AddComponent<VehicleController>();
            controller.Configure(definition, groundProbe);
            instance.Controller = controller;

            // Records the style actually built, which is Prototype whenever a fallback happened.
            instance.VisualStyle = BuildVisual(
                instance, root.transform, definition, controller, visualStyle);

            VehicleTelemetry telemetry = root.AddComponent<VehicleTelemetry>();
            telemetry.Configure(controller);
            instance.Telemetry = telemetry;

            VehicleFootprintProvider footprint = root.AddComponent<VehicleFootprintProvider>();
            footprint.Configure(controller);
            instance.FootprintProvider = footprint;

            return instance;
        }

        private static VehicleVisualStyle BuildVisual(
            VehicleInstance instance,
            Transform root,
            VehicleDefinition definition,
            VehicleController controller,
            VehicleVisualStyle style)
        {
            // Content swap. A configured style with no authored prefab
            // degrades to the prototype without disturbing the car's build.
            string resource = style == VehicleVisualStyle.Prototype
                ? null
                : VehicleVisualStyles.PathFor(definition.Id);

            // A per-car visual rides the rig path regardless of the
            // manifest mapping: it IS the car's rendered content, not a cabin variant.
            GameObject authored = resource == null
                ? null
                : Resources.Load<GameObject>(resource);

            // The lookup order is the per-car prefab, then the style's prefab, then the primitive
            // prototype.
            string path = authored != null
                ? resource
                : VehicleVisualStyles.PrefabResourcePath(style);
            if (path != null)
            {
                // Reuses the per-car prefab already loaded instead of loading it a second time.
                var prefab = authored != null
                    ? authored
                    : Resources.Load<GameObject>(path);
                if (prefab == null)
                {
                    // An asset the style names is not in this build — say so
                    // before the fallback, so the missing reference is never silent.
                    Debug.LogWarning(
                        $"[MimeLin] Visual style '{style}' wants Resources/{path}, which is not " +
                        "in the build. Falling back to the prototype visual.");
                }
                else
                {
                    GameObject visual = UnityEngine.Object.Instantiate(prefab, root, false);
                    visual.name = prefab.name;
                    var rig = visual.GetComponent<VehicleVisualRig>();
                    if (rig == null)
                    {
                        // A prefab without a rig cannot be refit or wired to physics — return to
                        // the prototype.
                        Debug.LogWarning(
                            $"[MimeLin] Resources/{path} has no VehicleVisualRig. Falling back to " +
                            "the prototype visual.");
                        // The rigless copy is removed before the prototype is built under the same
                        // root, so only one body remains.
                        PrototypeMaterials.SafeDestroy(visual);
                    }
                    else
                    {
                        rig.Refit(definition);
                        rig.HideAuthoredWheels();
                        rig.ApplyStylizedLighting(instance.OwnedMaterials);

                        // Untextured-prototype-policy in silhouette: a dark low-poly wheel under the
                        // authored body, regardless of the body colour.
                        Material wheelMaterial = PrototypeMaterials.CreateLit(
                            new Color(0.12f, 0.12f, 0.14f, 1.0f), definition.Id + "_wheel");
                        // Every created material goes into OwnedMaterials so Dispose can destroy
                        // it. Materials are not parented under the root.
                        instance.OwnedMaterials.Add(wheelMaterial);
                        BuildWheels(root, definition, controller, wheelMaterial, instance.Wheels);

                        rig.Configure(controller);
                        instance.VisualRig = rig;
                        return style;
                    }
                }
            }

            Material bodyMaterial = PrototypeMaterials.CreateLit(definition.BodyColor, definition.Id + "_body");
            instance.OwnedMaterials.Add(bodyMaterial);

            BuildBody(root, definition, bodyMaterial);

            Material lightMaterial = PrototypeMaterials.CreateLit(new Color(0.12f, 0.12f, 0.14f, 1.0f),
                definition.Id + "_wheel");
            instance.OwnedMaterials.Add(lightMaterial);

            BuildWheels(root, definition, controller, lightMaterial, instance.Wheels);
            return VehicleVisualStyle.Prototype;
        }

        private static void BuildBody(Transform root, VehicleDefinition definition, Material material)
        {
            var visual = new GameObject("BodyVisual");
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            AddBox(visual.transform, "BodyLower", VehicleBodyShape.Rocker(definition), material);
            AddBox(visual.transform, "BodyShoulder", VehicleBodyShape.Shoulder(definition), material);
            AddBox(visual.transform, "BodyCabin", VehicleBodyShape.Cabin(definition), material);
        }

        private static void AddBox(
            Transform parent, string name, VehicleBodyShape.Box box, Material material)
        {
            GameObject piece = PrimitiveMeshes.CreateRenderer(name, PrimitiveType.Cube, parent, material);
            piece.transform.localPosition = box.Centre;
            piece.transform.localRotation = Quaternion.identity;
            piece.transform.localScale = box.Size;
        }

        private static void BuildWheels(
            Transform root,
            VehicleDefinition definition,
            VehicleController controller,
            Material material,
            WheelVisual[] wheels = null)
        {
            // One mount per WheelId 0–3. The wheels array, when given, must hold at least four
            // entries.
            for (int i = 0; i < 4; i++)
            {
                var id = (WheelId)i;

                var mount = new GameObject("WheelMount_" + WheelIds.ShortLabel(id));
                mount.transform.SetParent(root, false);
                mount.transform.localPosition = definition.WheelMountLocalPosition(id);

                mount.transform.localRotation = Quaternion.identity;

                GameObject renderer = PrimitiveMeshes.CreateRenderer(
                    "WheelVisual_" + WheelIds.ShortLabel(id), PrimitiveType.Cylinder, mount.transform, material);

                // The visual rides the pose the controller integrated, so it neither springs nor steers
                // independently. It sits at the mount.
                renderer.transform.localPosition = Vector3.zero;

                // Scale the unit cylinder to the tyre's own dimensions, measured in its own local
                // space. Cylinder primitives are Y-aligned by definition.
                Vector3 meshSize = renderer.GetComponent<MeshFilter>()
                    .sharedMesh.bounds.size;
                // Dividing by the mesh's own bounds makes the result independent of the
                // primitive's size. For a 1 × 2 × 1 cylinder, a 0.3 m radius and 0.2 m width give
                // a scale of (0.6, 0.1, 0.6).
                renderer.transform.localScale =
                    new Vector3(definition.RadiusFor(id) * 2.0f / meshSize.x,
                        definition.WidthFor(id) / meshSize.y,
                        definition.RadiusFor(id) * 2.0f / meshSize.z);
                var wheel = renderer.AddComponent<WheelVisual>();
                wheel.Configure(controller, id);
                if (wheels != null)
                {
                    wheels[i] = wheel;
                }
            }
        }

        /// <summary>
        /// A spawned car. Held so the scene can be reset and so the renderers it built can be
        /// destroyed outside edit mode.
        /// </summary>
        public sealed class VehicleInstance
        {
            public GameObject Root;
            public VehicleController Controller;
            public VehicleTelemetry Telemetry;
            public VehicleFootprintProvider FootprintProvider;
            public VehicleDefinition Definition;

            public readonly List<Material> OwnedMaterials = new List<Material>();
            public VehicleVisualRig VisualRig;
            public VehicleVisualStyle VisualStyle;
            public WheelVisual[] Wheels = new WheelVisual[4];

            /// <summary>
            /// Calling this twice does nothing more. The root is nulled and the material list
            /// emptied on the first call.
            /// </summary>
            public void Dispose()
            {
                if (Root != null)
                {
                    // Deactivated before its materials are destroyed, so no renderer under it
                    // draws with a destroyed material.
                    Root.SetActive(false);
                }

                foreach (Material material in OwnedMaterials)
                {
                    PrototypeMaterials.SafeDestroy(material);
                }

                OwnedMaterials.Clear();

                if (Root != null)
                {
                    PrototypeMaterials.SafeDestroy(Root);
                    Root = null;
                }

                Controller = null;
                Telemetry = null;
                FootprintProvider = null;
                Definition = null;
                VisualRig = null;
            }
        }
    }
}
