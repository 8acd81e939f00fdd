using System.Collections.Generic;
using System.Linq;
using BepInEx;
using JALLETIX.Library;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>Another mod's plug-in whose Awake deploys the layout "Ridge Run": the Beach, then the ridge biome of tests/Data/ridge.jalletix.</summary>
[BepInPlugin(Guid, "JALLETIX run content test plug-in", "1.0.0")]
public sealed class RidgeTestPlugin : BaseUnityPlugin
{
    public const string Guid = "jalletix.tests.ridge";

    public static readonly List<Climber> Climbers = new();

    private void Awake()
    {
        PrireVel.DeployLayout(new LayoutDefinition(new LayoutId("tests/ridge-run"), "Ridge Run", "1", new[] { "Beach", "tests/ridge" }));
        PrireVel.RegisterEntityFactory(this, "climber", "1", new Factory());
    }

    /// <summary>Gives the ridge's code-free climber prefab the manually observed view the library requires.</summary>
    private sealed class Factory : IJalletixPluginEntityFactory
    {
        public void ConfigurePrototype(GameObject Prototype) =>
            Prototype.AddComponent<PhotonView>().observableSearch = PhotonView.ObservableSearch.Manual;

        public IJalletixPluginEntityInstance Bind(GameObject Entity, JalletixPluginEntitySpawn Spawn)
        {
            var climber = new Climber(Entity);
            Climbers.Add(climber);
            return climber;
        }
    }

    public sealed class Climber : IJalletixPluginEntityInstance
    {
        public readonly GameObject Entity;
        public bool Admitted, Disposed;
        public Climber(GameObject Entity) => this.Entity = Entity;
        public void Admit() => Admitted = true;
        public void Dispose() => Disposed = true;
    }
}

/// <summary>Content a biome's author places in its prefab, as it stands live once the run enters the biome.</summary>
[Collection("Host")]
public sealed class RunContentTests
{
    public RunContentTests(HostFixture host) { }

    private static void PressOnPass(string button)
    {
        Transform row = Object.FindAnyObjectByType<BoardingPass>().ascentTitle.transform.parent;
        row.Find(button).GetComponent<Button>().onClick.Invoke();
    }

    private static void ToTheKiosk()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
        Host.Program.RunFrames(2);
        RunTests.GoToTheKiosk();
    }

    [Fact]
    public void TheBiomesRestPointsEntityZonesAndThornsArePlacedLiveAndTheEntitiesReleasedWithTheRun()
    {
        RidgeTestPlugin.Climbers.Clear();
        try
        {
            // The ridge's layout sorts last, so it is the choice before the configured one.
            ToTheKiosk();
            PressOnPass("JALLETIX Layout Previous");
            Object.FindAnyObjectByType<BoardingPass>().StartGame();
            RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
            // The ridge is prepared in the background while the run is still on the Beach; its climbers are admitted once it is entered.
            System.Threading.Thread.Sleep(2500);
            Host.Program.RunFrames(120);
            RunTests.LightCampfire();
            RunTests.RunUntil(() => RidgeTestPlugin.Climbers.All(climber => climber.Admitted));
            Assert.Equal("tests/ridge", PrireVel.CurrentBiomeId);

            JalletixRestPointAuthoring[] rests = Object.FindObjectsByType<JalletixRestPointAuthoring>(FindObjectsSortMode.None);
            Assert.Equal(2, rests.Length);
            foreach (JalletixRestPointAuthoring rest in rests)
            {
                ClimbHandle handle = rest.HoldAnchor.GetComponent<ClimbHandle>();
                // The staged hold is admitted: its view has an id, the handle hangs on it, and its interaction box is on.
                Assert.NotEqual(0, handle.GetComponent<PhotonView>().ViewID);
                Assert.Same(handle.GetComponent<PhotonView>(), handle.view);
                Assert.True(rest.HoldAnchor.GetComponent<BoxCollider>().enabled);
            }
            // The fragile one carries the model of the island's own mounted tool.
            Assert.NotNull(rests.Single(rest => rest.Id == "tool").HoldAnchor.Find("JALLETIX_MountedToolModel"));

            // The entity zone spawned the plug-in's climbers under its output, each bound by the factory and admitted live.
            JalletixEntityZoneAuthoring[] zones = Object.FindObjectsByType<JalletixEntityZoneAuthoring>(FindObjectsSortMode.None);
            Transform output = zones.Single(zone => zone.Id == "walkers").OutputRoot;
            Assert.NotEmpty(RidgeTestPlugin.Climbers);
            foreach (RidgeTestPlugin.Climber climber in RidgeTestPlugin.Climbers)
            {
                Assert.True(climber.Admitted);
                Assert.True(climber.Entity.activeInHierarchy);
                // The plug-in hazard's climber, generated while the run was still on the Beach, is admitted on entering and stays.
                Assert.True(climber.Entity.transform.IsChildOf(output) || climber.Entity.transform.IsChildOf(Object.FindObjectsByType<JalletixHazardAuthoring>(FindObjectsSortMode.None).Single(hazard => hazard.Id == "crawler").transform));
                Assert.NotEqual(0, climber.Entity.GetComponent<PhotonView>().ViewID);
            }
            // The beetle zone placed the island's beetles under its output, live with their views.
            Beetle[] beetles = zones.Single(zone => zone.Id == "beetles").OutputRoot.GetComponentsInChildren<Beetle>();
            Assert.NotEmpty(beetles);
            Assert.All(beetles, beetle => Assert.NotEqual(0, beetle.GetComponent<PhotonView>().ViewID));

            // The day/night profile the game blends to is the ridge's, and the tornado zone's due tornado appears at its one point.
            Assert.Equal("ridge-sky", DayNightManager.instance.newProfile.name);
            JalletixHazardZoneAuthoring[] hazardZones = Object.FindObjectsByType<JalletixHazardZoneAuthoring>(FindObjectsSortMode.None);
            Transform gale = hazardZones.Single(zone => zone.Id == "gale").OutputRoot;
            gale.GetComponentInChildren<TornadoSpawner>().untilNext = 0f;
            Host.Program.RunFrames(1);
            Assert.True(Vector3.Distance(gale.TransformPoint(new Vector3(15f, 0f, 10f)), Object.FindAnyObjectByType<Tornado>().transform.position) < 0.1f);
            // The spike trap and the saw are armed with the island's own traps.
            JalletixHazardAuthoring[] hazards = Object.FindObjectsByType<JalletixHazardAuthoring>(FindObjectsSortMode.None);
            Assert.True(hazards.Single(hazard => hazard.Id == "spike").GetComponent<Peak.SpikeTrap>().enabled);
            Assert.True(hazards.Single(hazard => hazard.Id == "saw").GetComponentInChildren<Peak.MovingSawBlade>().enabled);
            // The saw's blade runs up its rail to the rail's end.
            Transform rail = hazards.Single(hazard => hazard.Id == "saw").transform.Find("Rail");
            RunTests.RunUntil(() => Vector3.Distance(rail.Find("Blade").position, rail.Find("End").position) < 0.1f);
            Assert.InRange(Vector3.Distance(rail.Find("Blade").position, rail.Find("End").position), 0f, 0.1f);
            // The vine is strung between its anchors by the island's own vine.
            Assert.True(Object.FindAnyObjectByType<JalletixVineAuthoring>().GetComponentInChildren<JungleVine>().built);
            // The scout steps onto the spike trap: its spikes strike and hurt.
            CharacterAfflictions hurt = Character.localCharacter.refs.afflictions;
            float unhurt = hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            Character.localCharacter.transform.position = hazards.Single(hazard => hazard.Id == "spike").transform.position + Vector3.down * 0.5f;
            RunTests.RunUntil(() => hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > unhurt);
            Assert.True(hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > unhurt);
            // The scout stands in the arrow shooter's range: each of its two arrows hurts and knocks the scout back by the ridge's 5, then it is empty.
            ArrowShooter shooter = hazards.Single(hazard => hazard.Id == "arrow").GetComponentInChildren<ArrowShooter>();
            foreach (int left in new[] { 1, 0 })
            {
                float before = hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                Character.localCharacter.transform.position += shooter.shooter.position + shooter.shooter.forward * 3f - Character.localCharacter.Center;
                Character.localCharacter.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
                RunTests.RunUntil(() => shooter.ammo == left);
                Assert.Equal(before + 0.25f, hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
                Assert.Equal(5f, Vector3.Dot(Character.localCharacter.GetComponent<Rigidbody>().linearVelocity, shooter.shooter.forward), 1);
            }
            float spent = hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            Character.localCharacter.transform.position += shooter.shooter.position + shooter.shooter.forward * 3f - Character.localCharacter.Center;
            Host.Program.RunFrames(30);
            Assert.Equal(spent, hurt.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));
            Assert.True(shooter.emptyParticles.isPlaying);
            // The vent zone erupts with the caldera's own eruptions.
            Assert.NotNull(hazardZones.Single(zone => zone.Id == "vent").OutputRoot.GetComponentInChildren<EruptionSpawner>().eruption.GetComponent<StatusEmitter>());
            // The scout walks into the thorn bush: the contact reaches its collision modifier, which hurts.
            CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
            float injury = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            Character.localCharacter.transform.position = Object.FindAnyObjectByType<JalletixHazardContact>().transform.position + Vector3.down * 0.5f;
            RunTests.RunUntil(() => afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > injury);
            Assert.Equal(injury + 0.2f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        }
        finally
        {
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
            ToTheKiosk();
            PressOnPass("JALLETIX Layout Next");
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
        }
        Assert.All(RidgeTestPlugin.Climbers, climber => Assert.True(climber.Disposed));
    }

    [Fact]
    public void TheMeadowsVisualPivotSignSwings()
    {
        try
        {
            HookedPropTests.EnterTheMeadow();
            Transform board = Object.FindAnyObjectByType<JalletixSwingingPropAuthoring>().MotionRoot;
            float angle = board.localEulerAngles.z;
            System.Threading.Thread.Sleep(200);
            Host.Program.RunFrames(1);
            Assert.NotEqual(angle, board.localEulerAngles.z);
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }
}
