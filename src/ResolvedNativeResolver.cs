/*
 * Holds one placed root object together with one of three resolver variants: water, weather or
 * spore cloud. Each variant carries the components and settings captured for it. A factory per
 * variant rejects missing Unity objects and negative presentation indices before building the
 * wrapper. ConfigurePlaced and CreateState then forward the shared Root to the variant, which
 * calls the matching NativeResolverRuntime configure method or NativeResolverState factory.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Owned copy of exactly one supported native resolver receiving one supported
/// presentation.
/// </summary>
internal sealed class ResolvedNativeResolver
{
    /// <summary>
    /// The variant is fixed at construction. Callers see only its presentation index and the two
    /// forwarded calls, never which subclass it is.
    /// </summary>
    private readonly ResolverAlternative Variant;

    private ResolvedNativeResolver(
        GameObject Root,
        ResolverAlternative Variant)
    {
        this.Root = Root;
        this.Variant = Variant;
    }

    /// <summary>
    /// Root is kept outside the variant and passed into each call.
    /// </summary>
    private GameObject Root { get; }

    /// <summary>
    /// Water always reports -1, while the weather and spore cloud factories require a non-negative
    /// value.
    /// </summary>
    internal int PresentationEffectIndex => Variant.PresentationEffectIndex;

    internal static ResolvedNativeResolver CreateWater(
        GameObject Root,
        JalletixZoneVolume Volume,
        WaterZone Zone,
        MeshRenderer Plane,
        float MovementShallow,
        float MovementDeep,
        float AnimationShallow,
        float AnimationDeep)
    {
        // Unity's bool conversion makes destroyed objects count as missing here, not only null
        // references. Water has no presentation index to check.
        if (!Root || !Zone || !Plane)
            throw new InvalidOperationException(
                "A resolved Water alternative is incomplete.");
        return new(Root, new WaterAlternative(
            Volume, Zone, Plane, MovementShallow, MovementDeep,
            AnimationShallow, AnimationDeep));
    }

    internal static ResolvedNativeResolver CreateWeather(
        GameObject Root,
        JALLETIXNativeResolverKind Kind,
        JalletixZoneVolume Volume,
        int PresentationEffectIndex,
        PhotonView View,
        WindChillZone Zone)
    {
        // The kind is checked by the WeatherAlternative constructor. Only Rain, Wind and
        // Snow pass, and anything else throws from there.
        if (!Root || !View || !Zone || PresentationEffectIndex < 0)
            throw new InvalidOperationException(
                "A resolved weather alternative is incomplete.");
        // The weather kind is checked only after the null and index checks above, so incomplete
        // input reports incompleteness rather than a wrong kind.
        return new(Root, new WeatherAlternative(
            Kind, Volume, PresentationEffectIndex, View, Zone));
    }

    internal static ResolvedNativeResolver CreateSporeCloud(
        GameObject Root,
        JalletixZoneVolume Volume,
        int PresentationEffectIndex,
        WindAffectedStatusEmitter Emitter,
        DisableBasedOnRunSettings Setting)
    {
        if (!Root || !Emitter || !Setting || PresentationEffectIndex < 0)
            throw new InvalidOperationException(
                "A resolved SporeCloud alternative is incomplete.");
        // Volume is passed through unchecked; only the Unity references and the index are
        // validated.
        return new(Root, new SporeCloudAlternative(
            Volume, PresentationEffectIndex, Emitter, Setting));
    }

    /// <summary>
    /// Applies the variant's captured settings to Root through the matching runtime configure call.
    /// </summary>
    internal void ConfigurePlaced() => Variant.ConfigurePlaced(Root);

    /// <summary>
    /// Water state uses only Root and Presentation. Weather adds its wind-chill zone, and spore
    /// cloud adds its emitter.
    /// </summary>
    internal NativeResolverState CreateState(EffectState Presentation) =>
        Variant.CreateState(Root, Presentation);

    /// <summary>
    /// Base for the three variants. It stores only the presentation index and leaves configuration
    /// and state creation to each subclass.
    /// </summary>
    private abstract class ResolverAlternative
    {
        protected ResolverAlternative(int PresentationEffectIndex)
        {
            this.PresentationEffectIndex = PresentationEffectIndex;
        }

        internal int PresentationEffectIndex { get; }
        internal abstract void ConfigurePlaced(GameObject Root);
        internal abstract NativeResolverState CreateState(
            GameObject Root,
            EffectState Presentation);
    }

    private sealed class WaterAlternative : ResolverAlternative
    {
        /// <summary>
        /// Shallow and deep movement and animation values are kept as given and passed unchanged to
        /// ConfigureWater.
        /// </summary>
        private readonly JalletixZoneVolume Volume;
        private readonly WaterZone Zone;
        private readonly MeshRenderer Plane;
        private readonly float MovementShallow;
        private readonly float MovementDeep;
        private readonly float AnimationShallow;
        private readonly float AnimationDeep;

        internal WaterAlternative(
            JalletixZoneVolume Volume,
            WaterZone Zone,
            MeshRenderer Plane,
            float MovementShallow,
            float MovementDeep,
            float AnimationShallow,
            float AnimationDeep)
            : base(PresentationEffectIndex: -1)
        {
            this.Volume = Volume;
            this.Zone = Zone;
            this.Plane = Plane;
            this.MovementShallow = MovementShallow;
            this.MovementDeep = MovementDeep;
            this.AnimationShallow = AnimationShallow;
            this.AnimationDeep = AnimationDeep;
        }

        internal override void ConfigurePlaced(GameObject Root)
        {
            NativeResolverRuntime.ConfigureWater(Root, Volume, Zone, Plane,
                MovementShallow, MovementDeep,
                AnimationShallow, AnimationDeep);
        }

        internal override NativeResolverState CreateState(
            GameObject Root,
            EffectState Presentation)
        {
            return NativeResolverState.CreateWater(Root, Presentation);
        }
    }

    private sealed class WeatherAlternative : ResolverAlternative
    {
        private readonly JALLETIXNativeResolverKind Kind;
        private readonly JalletixZoneVolume Volume;
        private readonly PhotonView View;
        private readonly WindChillZone Zone;

        internal WeatherAlternative(
            JALLETIXNativeResolverKind Kind,
            JalletixZoneVolume Volume,
            int PresentationEffectIndex,
            PhotonView View,
            WindChillZone Zone)
            : base(PresentationEffectIndex)
        {
            if (Kind is not JALLETIXNativeResolverKind.Rain and not
                    JALLETIXNativeResolverKind.Wind and not
                    JALLETIXNativeResolverKind.Snow)
            {
                throw new InvalidOperationException(
                    $"Native resolver kind '{Kind}' is not weather.");
            }
            // Kind is stored for ConfigurePlaced, which passes it to ConfigureWeather. CreateState
            // does not use it.
            this.Kind = Kind;
            this.Volume = Volume;
            this.View = View;
            this.Zone = Zone;
        }

        internal override void ConfigurePlaced(GameObject Root)
        {
            NativeResolverRuntime.ConfigureWeather(
                Kind, Root, Volume, View, Zone);
        }

        internal override NativeResolverState CreateState(
            GameObject Root,
            EffectState Presentation)
        {
            // View and Volume are used only when configuring; state creation needs just Root and
            // the wind-chill zone.
            return NativeResolverState.CreateWeather(Root, Zone, Presentation);
        }
    }

    private sealed class SporeCloudAlternative : ResolverAlternative
    {
        private readonly JalletixZoneVolume Volume;
        private readonly WindAffectedStatusEmitter Emitter;
        private readonly DisableBasedOnRunSettings Setting;

        internal SporeCloudAlternative(
            JalletixZoneVolume Volume,
            int PresentationEffectIndex,
            WindAffectedStatusEmitter Emitter,
            DisableBasedOnRunSettings Setting)
            : base(PresentationEffectIndex)
        {
            this.Volume = Volume;
            this.Emitter = Emitter;
            this.Setting = Setting;
        }

        internal override void ConfigurePlaced(GameObject Root)
        {
            NativeResolverRuntime.ConfigureSporeCloud(
                Root, Volume, Emitter, Setting);
        }

        internal override NativeResolverState CreateState(
            GameObject Root,
            EffectState Presentation)
        {
            // Setting and Volume are needed only for configuration; the state is built from Root
            // and the emitter alone.
            return NativeResolverState.CreateSporeCloud(Root, Emitter,
                Presentation);
        }
    }
}
