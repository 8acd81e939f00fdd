/*
 * Holds process-wide state for one active atmosphere: the skybox written to AmbienceManager and
 * the fog texture set as a global shader texture, each with the value it replaced. Apply refuses
 * to run while either ownership flag is set and rolls back on failure. Release clears the state
 * first, then restores each value only if it is still the one applied, so a value written later by
 * someone else is left in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>Sole owner of additive atmosphere writes for the current projection.</summary>
    internal static class AtmosphereProjection
    {
        /// <summary>
        /// The shader property ID is computed once and used for every read and write of the global
        /// fog texture.
        /// </summary>
        private static readonly int FogTextureId = Shader.PropertyToID("FogTexture");
        private static AmbienceManager SkyboxOwner;
        private static Material AppliedSkybox;
        private static Material RestoreSkybox;
        private static Texture2D AppliedFogTexture;
        private static Texture RestoreFogTexture;
        private static bool OwnsSkybox;
        private static bool OwnsFogTexture;

        /// <summary>Applies optional presentation and rolls back its own successful subset on failure.</summary>
        internal static void Apply(ResolvedAtmosphere Atmosphere)
        {
            if (OwnsSkybox || OwnsFogTexture)
                throw new InvalidOperationException("An atmosphere projection is already active.");
            // A null atmosphere applies nothing and leaves no ownership, so Release afterwards has
            // nothing to restore.
            if (Atmosphere == null)
                return;
            try
            {
                Material Skybox = Atmosphere.SkyboxMaterial;
                if (!ReferenceEquals(Skybox, null))
                {
                    AmbienceManager Owner = AmbienceManager.instance;
                    if (!Owner)
                        throw new InvalidOperationException("The current atmosphere cannot apply a skybox before AmbienceManager exists.");
                    // Ownership and the previous value are recorded before the write, so a failing
                    // write is still covered by Release.
                    SkyboxOwner = Owner;
                    RestoreSkybox = Owner.skyboxMaterial;
                    AppliedSkybox = Skybox;
                    OwnsSkybox = true;
                    Owner.skyboxMaterial = Skybox;
                }
                Texture2D Fog = Atmosphere.FogTexture;
                if (!ReferenceEquals(Fog, null))
                {
                    // The existing global texture, possibly null, is saved so Release can put it
                    // back.
                    RestoreFogTexture = Shader.GetGlobalTexture(FogTextureId);
                    AppliedFogTexture = Fog;
                    OwnsFogTexture = true;
                    Shader.SetGlobalTexture(FogTextureId, Fog);
                }
            }
            catch (Exception Exception)
            {
                // Release undoes whatever was set before the failure. If Release also throws, both
                // errors are combined; otherwise the original exception is rethrown.
                try { Release(); } catch (Exception RollbackException) { throw new AggregateException("Atmosphere activation and rollback both failed.", Exception, RollbackException); }
                throw;
            }
        }

        /// <summary>Restores every still-current value written by this projection.</summary>
        internal static void Release()
        {
            AmbienceManager OwnerValue = SkyboxOwner;
            Material RestoreSkyboxValue = RestoreSkybox;
            Material AppliedSkyboxValue = AppliedSkybox;
            Texture RestoreFogTextureValue = RestoreFogTexture;
            Texture2D AppliedFogTextureValue = AppliedFogTexture;
            bool OwnsSkyboxValue = OwnsSkybox;
            bool OwnsFogTextureValue = OwnsFogTexture;
            // State is cleared before any restore, so a failed restore leaves no stale ownership
            // and a later Apply can run.
            ClearState();
            List<Exception> Failures = null;
            // A value is restored only if it is still the one this projection applied, and for the
            // skybox only if the owner is still alive.
            if (OwnsSkyboxValue && OwnerValue && ReferenceEquals(OwnerValue.skyboxMaterial, AppliedSkyboxValue))
                CleanupOperations.Capture(ref Failures, () => { OwnerValue.skyboxMaterial = RestoreSkyboxValue; });
            if (OwnsFogTextureValue && ReferenceEquals(Shader.GetGlobalTexture(FogTextureId), AppliedFogTextureValue))
                CleanupOperations.Capture(ref Failures, () => { Shader.SetGlobalTexture(FogTextureId, RestoreFogTextureValue); });
            // One failure is rethrown on its own, and two failures are combined into an
            // AggregateException.
            if (Failures != null && Failures.Count == 1)
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures != null && Failures.Count > 1)
                throw new AggregateException("Atmosphere cleanup failed.", Failures);
        }

        private static void ClearState()
        {
            SkyboxOwner = null;
            AppliedSkybox = null;
            RestoreSkybox = null;
            AppliedFogTexture = null;
            RestoreFogTexture = null;
            OwnsSkybox = false;
            OwnsFogTexture = false;
        }
    }
}
