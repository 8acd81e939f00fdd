/*
 * Captures the presentation settings of a native SpecialDayZone into an immutable snapshot,
 * rejecting non-finite values and invalid global shader entries, and reapplies them to another
 * zone. Values whose enabling flag is off are stored as zero or default, so only active settings
 * carry data. ApplyTo writes every field and keeps at most one Light directly under the adapter
 * root, creating, reusing or deactivating it to match the captured light. WriteManifest serializes
 * the same fields in a fixed order.
 */
using Peak;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class NativeSpecialDaySnapshot
    {
        /// <summary>
        /// Only written to the manifest; ApplyTo does not use it.
        /// </summary>
        private readonly string StructuralPath;
        private readonly ShaderValue[] ShaderValues;

        /// <summary>
        /// Validated copy of one global shader value, built fresh in Capture so the snapshot holds
        /// its own entries.
        /// </summary>
        private readonly struct ShaderValue
        {
            internal ShaderValue(
                DayNightManager.ShaderParams Parameter,
                float Value)
            {
                this.Parameter = Parameter;
                this.Value = Value;
            }

            internal DayNightManager.ShaderParams Parameter { get; }
            internal float Value { get; }
        }

        private NativeSpecialDaySnapshot(
            string StructuralPath,
            SpecialDayZone Source,
            ShaderValue[] ShaderValues,
            NativeLightSnapshot LightSnapshot)
        {
            this.StructuralPath = StructuralPath;
            OverrideSun = Source.overrideSun;
            UseCustomSun = Source.useCustomSun;
            // Sun intensities and color are kept only when either sun flag is on and are zeroed
            // otherwise, matching the values that Capture validates.
            bool Authored = OverrideSun || UseCustomSun;
            DayLightIntensity = Authored ? Source.daylLightIntensity : 0f;
            NightLightIntensity = Authored ? Source.nightLightIntensity : 0f;
            SpecialSunColor = Authored ? Source.specialSunColor : default;
            UseCustomColorValues = Source.useCustomColorVals;
            // The gradient colors follow useCustomColorVals in the same way, and fog density
            // follows overrideFog.
            SpecialTopColor = UseCustomColorValues ? Source.specialTopColor : default;
            SpecialMidColor = UseCustomColorValues ? Source.specialMidColor : default;
            SpecialBottomColor = UseCustomColorValues ? Source.specialBottomColor : default;
            this.ShaderValues = ShaderValues;
            OverrideFog = Source.overrideFog;
            FogDensity = OverrideFog ? Source.fogDensity : 0f;
            HideLensFlare = Source.hideLensFlare;
            Light = LightSnapshot;
        }

        internal bool OverrideSun { get; }
        internal float DayLightIntensity { get; }
        internal float NightLightIntensity { get; }
        internal Color SpecialSunColor { get; }
        internal bool UseCustomSun { get; }
        internal bool UseCustomColorValues { get; }
        internal Color SpecialTopColor { get; }
        internal Color SpecialMidColor { get; }
        internal Color SpecialBottomColor { get; }
        internal bool OverrideFog { get; }
        internal float FogDensity { get; }
        internal bool HideLensFlare { get; }
        internal NativeLightSnapshot Light { get; }

        internal static NativeSpecialDaySnapshot Capture(
            SpecialDayZone Source,
            string StructuralPath)
        {
            // Finiteness is checked only for values whose flag enables them, the same values the
            // constructor keeps.
            if ((Source.overrideSun || Source.useCustomSun) &&
                    (!float.IsFinite(Source.daylLightIntensity) ||
                     !float.IsFinite(Source.nightLightIntensity) ||
                     !UnityValueContract.Finite(Source.specialSunColor)) ||
                (Source.useCustomColorVals &&
                    (!UnityValueContract.Finite(Source.specialTopColor) ||
                     !UnityValueContract.Finite(Source.specialMidColor) ||
                     !UnityValueContract.Finite(Source.specialBottomColor))) ||
                (Source.overrideFog && !float.IsFinite(Source.fogDensity)))
                throw new InvalidOperationException(
                    "A native SpecialDay presentation contains a non-finite value.");
            // A null shader array is treated as empty; each entry must be non-null, name a defined
            // ShaderParams value and carry a finite value.
            ShaderVal[] Entries = Source.globalShaderVals ??
                Array.Empty<ShaderVal>();
            ShaderValue[] Shader = new ShaderValue[Entries.Length];
            for (int Index = 0; Index < Entries.Length; Index++)
            {
                if (Entries[Index] == null ||
                    !Enum.IsDefined(
                        typeof(DayNightManager.ShaderParams),
                        Entries[Index].parameter) ||
                    !float.IsFinite(Entries[Index].value))
                    throw new InvalidOperationException(
                        "A native SpecialDay presentation has an invalid global shader value.");
                Shader[Index] = new ShaderValue(
                    Entries[Index].parameter,
                    Entries[Index].value);
            }
            return new NativeSpecialDaySnapshot(
                StructuralPath,
                Source,
                Shader,
                Source.useCustomSun && Source.specialLight
                    ? NativeLightSnapshot.Capture(Source.specialLight)
                    : null);
        }

        internal Light ApplyTo(
            SpecialDayZone Zone,
            Transform AdapterRoot)
        {
            if (!Zone)
                throw new ArgumentNullException(nameof(Zone));
            if (!AdapterRoot)
                throw new ArgumentNullException(nameof(AdapterRoot));
            Zone.overrideSun = OverrideSun;
            Zone.daylLightIntensity = DayLightIntensity;
            Zone.nightLightIntensity = NightLightIntensity;
            Zone.specialSunColor = SpecialSunColor;
            Zone.useCustomSun = UseCustomSun;
            Zone.useCustomColorVals = UseCustomColorValues;
            Zone.specialTopColor = SpecialTopColor;
            Zone.specialMidColor = SpecialMidColor;
            Zone.specialBottomColor = SpecialBottomColor;
            // A new ShaderVal array is built on each call, so zones never share it with the
            // snapshot or with each other.
            ShaderVal[] NewShader = new ShaderVal[ShaderValues.Length];
            for (int Index = 0; Index < NewShader.Length; Index++)
                NewShader[Index] = new ShaderVal
                {
                    parameter = ShaderValues[Index].Parameter,
                    value = ShaderValues[Index].Value,
                };
            Zone.globalShaderVals = NewShader;
            Zone.overrideFog = OverrideFog;
            Zone.fogDensity = FogDensity;
            Zone.hideLensFlare = HideLensFlare;
            // Looked up before the branch, so a foreign Light shape under the adapter throws even
            // when no light is wanted.
            Light Existing = FindOwnedLight(AdapterRoot);
            if (Light == null)
            {
                // An owned light that is no longer wanted is disabled and deactivated rather than
                // destroyed, so a later apply can find and reuse it.
                if (Existing)
                {
                    Existing.enabled = false;
                    Existing.gameObject.SetActive(false);
                }
                Zone.specialLight = null;
                return null;
            }
            if (!Existing)
            {
                // First light under this adapter: a child object placed in the adapter's local
                // space.
                GameObject Owner = new GameObject(
                    "__JALLETIX_NativeSpecialLight");
                Owner.transform.SetParent(AdapterRoot, false);
                Existing = Owner.AddComponent<Light>();
            }
            // The captured settings go onto the owned light, which becomes the zone's special
            // light and the return value.
            Light.CopyTo(Existing);
            Zone.specialLight = Existing;
            return Existing;
        }

        internal void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(StructuralPath);
            Writer.Write(OverrideSun);
            ManifestEncoding.WriteScalar(Writer, DayLightIntensity);
            ManifestEncoding.WriteScalar(Writer, NightLightIntensity);
            ManifestEncoding.WriteColor(Writer, SpecialSunColor);
            Writer.Write(UseCustomSun);
            Writer.Write(UseCustomColorValues);
            ManifestEncoding.WriteColor(Writer, SpecialTopColor);
            ManifestEncoding.WriteColor(Writer, SpecialMidColor);
            ManifestEncoding.WriteColor(Writer, SpecialBottomColor);
            // The shader count precedes the entries, each written as the enum's int value and its
            // scalar; the last flag marks whether light data follows.
            Writer.Write(ShaderValues.Length);
            foreach (ShaderValue Entry in ShaderValues)
            {
                Writer.Write((int)Entry.Parameter);
                ManifestEncoding.WriteScalar(Writer, Entry.Value);
            }
            Writer.Write(OverrideFog);
            ManifestEncoding.WriteScalar(Writer, FogDensity);
            Writer.Write(HideLensFlare);
            Writer.Write(Light != null);
            Light?.WriteManifest(Writer);
        }

        /// <summary>
        /// Accepts only lights that are direct, childless children of the root with exactly two
        /// components, meaning the Transform and the Light; a Light on the root itself fails the
        /// parent test. Inactive children are included, so a deactivated owned light is still
        /// found. No light returns null; two or more throw.
        /// </summary>
        private static Light FindOwnedLight(Transform Root)
        {
            Light Result = null;
            Light[] Lights = Root.GetComponentsInChildren<Light>(true);
            foreach (Light Candidate in Lights)
            {
                if (!Candidate ||
                    Candidate.transform.parent != Root ||
                    Candidate.transform.childCount != 0 ||
                    Candidate.GetComponents<Component>().Length != 2)
                    throw new InvalidOperationException(
                        "The native SpecialDay adapter contains a foreign Light shape.");
                if (Result)
                    throw new InvalidOperationException(
                        "The native SpecialDay adapter contains more than one Light.");
                Result = Candidate;
            }
            return Result;
        }
    }
}
