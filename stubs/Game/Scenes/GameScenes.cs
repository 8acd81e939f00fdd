// Stands in for the game's scenes: the main menu ("Title"), the airport with its check-in kiosk ("Airport") and the
// island ("WilIsland"), built in code when loaded. Each holds the plain objects the game's classes and the plug-in
// look up there - menus, pages, the kiosk and its boarding pass, the map with its segments, biomes, campfires,
// fog origins and progress points - and no art.
using System;
using System.Collections.Generic;
using Peak;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.Splines;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.Settings.UI;
using Zorro.Core;
using Zorro.UI;

public static class GameScenes
{
    private static TMP_FontAsset font;
    private static Material fontMaterial;
    private static GameObject[] amuletStatueProps;
    private static GameObject settingsCell;
    private static GameObject campfirePrefab;
    private static GameObject backpackPrefab;
    private static GameObject beetlePrefab;
    private static GameObject pitonPrefab;
    private static GameObject spikeTrapPrefab;
    private static GameObject sawPrefab;
    private static GameObject arrowShooterPrefab;
    private static GameObject eruptionPrefab;
    private static GameObject vinePrefab;
    private static GameObject zombieMarker;
    private static Material rock;
    private static int sceneViewIds;
    // The titles shown on reaching each part of the climb, keys of the game's text table.
    private static readonly string[] ProgressTitles = { "THE SHORE", "TROPICS", "ALPINE", "CALDERA", "THE KILN", "THE SUMMIT" };

    /// <summary>Registers the game's scenes in build order (the main menu first) and the items they spawn.</summary>
    public static void Register()
    {
        RegisterItems();
        RegisterActors();
        foreach (string title in ProgressTitles)
            LocalizedText.mainTable[title] = new List<string> { title };
        LocalizedText.mainTable["NADIR"] = new List<string> { "NADIR" };
        SceneManager.SceneBuilders["Title"] = BuildTitle;
        SceneManager.SceneBuilders["Airport"] = BuildAirport;
        SceneManager.SceneBuilders["WilIsland"] = BuildIsland;
    }

    // The main menu: its canvas with the quit button, the developer bar and notes, and the page handler with the
    // main page and the settings page.
    private static void BuildTitle(Scene scene)
    {
        sceneViewIds = 0;
        Camera();
        if (!SteamManager.Initialized)
            new GameObject("SteamManager").AddComponent<SteamManager>();
        // The game's lobby handler, which hears Steam's lobby results from the title on.
        GameHandler.GetService<SteamLobbyHandler>();
        GameObject menuObject = new GameObject("MainMenu");
        RectTransform canvas = Canvas("Canvas", null);
        DevMessageUI messages = canvas.gameObject.AddComponent<DevMessageUI>();

        RectTransform quit = Ui("Button_Quit", Ui("Buttons", Ui("Menu", canvas)));
        quit.gameObject.AddComponent<Button>();
        Label("Text", Ui("Hinge", quit), "QUIT");

        RectTransform bar = Ui("Developers", canvas);
        MainMenu menu = menuObject.AddComponent<MainMenu>();
        menu.landfallButton = ImageButton("Button_DeveloperLogo", bar, null);
        menu.aggrocrabButton = ImageButton("Button_PublisherLogo", bar, null);

        RectTransform notes = Ui("DevMessages", canvas);
        RectTransform normal = Ui("DevMessage_Normal", notes);
        TextMeshProUGUI normalText = NoteText(normal);
        RectTransform shill = Ui("DevMessage_ShillGroup", notes);
        TextMeshProUGUI shillText = NoteText(Ui("DevMessage_Normal", shill));
        Ui("DevMessage_Shill", shill);
        messages.parent = normal.gameObject;
        messages.shillParent = shill.gameObject;
        messages.texts = new[] { normalText, shillText };

        RectTransform pages = Stretch(Ui("Pages", canvas));
        UIPageHandler handler = pages.gameObject.AddComponent<UIPageHandler>();
        RectTransform mainPage = Stretch(Ui("MainPage", pages));
        MainMenuMainPage main = mainPage.gameObject.AddComponent<MainMenuMainPage>();
        main.m_continueButton = ImageButton("Button_Continue", mainPage, "CONTINUE");
        ImageButton("Button_Play", mainPage, "PLAY");
        ImageButton("Button_Settings", mainPage, "SETTINGS");
        main.Init(handler);
        handler.currentPage = main;
        RectTransform settingsPage = Stretch(Ui("SettingsPage", pages));
        settingsPage.gameObject.AddComponent<MainMenuSettingsPage>().Init(handler);
        SettingsPanel(settingsPage, main);
        settingsPage.gameObject.SetActive(false);
    }

    // The airport: the in-game menus, the scouts' spawn and the check-in kiosk with its boarding pass.
    private static void BuildAirport(Scene scene)
    {
        sceneViewIds = 0;
        Camera();
        InGameMenus();
        Spawner(new Vector3(0f, 1f, 0f));

        GameObject kioskObject = new GameObject("AirportCheckInKiosk");
        kioskObject.transform.position = new Vector3(0f, 0f, 10f);
        SceneView(kioskObject);
        AirportCheckInKiosk kiosk = kioskObject.AddComponent<AirportCheckInKiosk>();

        RectTransform passCanvas = Canvas("BoardingPass", kioskObject.transform);
        BoardingPass pass = passCanvas.gameObject.AddComponent<BoardingPass>();
        pass.kiosk = kiosk;
        RectTransform row = Ui("Ascent", Ui("Panel", passCanvas));
        pass.ascentTitle = Label("AscentTitle", row, string.Empty);
        pass.ascentTitle.rectTransform.sizeDelta = new Vector2(300f, 40f);
        pass.ascentDescription = Label("AscentDescription", row, string.Empty);
        ((RectTransform)pass.ascentDescription.transform).anchoredPosition = new Vector2(0f, -40f);
        pass.decrementAscentButton = ImageButton("Button_Decrement", row, "<");
        ((RectTransform)pass.decrementAscentButton.transform).anchoredPosition = new Vector2(-200f, 0f);
        pass.incrementAscentButton = ImageButton("Button_Increment", row, ">");
        ((RectTransform)pass.incrementAscentButton.transform).anchoredPosition = new Vector2(200f, 0f);
        pass.startGameButton = ImageButton("Button_StartGame", Ui("Footer", passCanvas), "START");
    }

    // The island: the map with its five segment roles and four variants in their containers, campfires, fog
    // origins, the summit, Nadir, progress points, the run and the level generation.
    private static void BuildIsland(Scene scene)
    {
        sceneViewIds = 0;
        Camera();
        // The local player's interaction probe, with its reach.
        new GameObject("Interaction").AddComponent<Interaction>();
        InGameMenus();
        new GameObject("RunManager").AddComponent<RunManager>();
        GameObject managers = new GameObject("Managers");
        managers.AddComponent<GameHandler>();
        managers.AddComponent<FakeItemManager>();
        managers.AddComponent<AchievementManager>();
        managers.AddComponent<MobManager>();
        managers.AddComponent<SpiderManager>();
        new GameObject("DayNightManager").AddComponent<DayNightManager>();
        new GameObject("AmbienceManager").AddComponent<AmbienceManager>();
        new GameObject("SpecialDayManager").AddComponent<SpecialDayManager>();
        // The fog cutouts along the climb, one per segment from the shore up to the kiln.
        FogCutoutHandler cutouts = new GameObject("FogCutoutHandler").AddComponent<FogCutoutHandler>();
        cutouts.cutoutZones = new FogCutoutZone[5];
        for (int i = 0; i < cutouts.cutoutZones.Length; i++)
        {
            cutouts.cutoutZones[i] = Node("FogCutout_" + i, cutouts.transform, SegmentBase(i)).AddComponent<FogCutoutZone>();
            cutouts.cutoutZones[i].transitionPoint = 10f;
        }
        new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        new GameObject("TerrainSplat").AddComponent<TerrainSplat>();

        GameObject mapObject = new GameObject("Map");
        MapHandler map = mapObject.AddComponent<MapHandler>();
        mapObject.AddComponent<LevelGeneration>();
        map.globalParent = Node("Global", mapObject.transform, Vector3.zero).transform;

        // Fog origin i stands at the end of segment i: its Fogwall_Next closes that segment, its Fogwall_Prev
        // closes the way back from segment i + 1.
        GameObject fog = new GameObject("OrbFogHandler");
        SceneView(fog);
        OrbFogHandler orbFog = fog.AddComponent<OrbFogHandler>();
        orbFog.sphere = Node("FogSphere", fog.transform, Vector3.zero).AddComponent<FogSphere>();
        Transform originRoot = Node("FogOrigins", mapObject.transform, Vector3.zero).transform;
        FogSphereOrigin[] origins = new FogSphereOrigin[4];
        for (int i = 0; i < origins.Length; i++)
        {
            GameObject origin = Node("FogOrigin_" + i, originRoot, SegmentBase(i) + new Vector3(0f, 40f, 195f));
            origins[i] = origin.AddComponent<FogSphereOrigin>();
            origins[i].size = 500f - 100f * i;
            // Between the caldera and the kiln the climb stays inside the volcano, where the fog does not follow.
            origins[i].disableFog = i == 3;
            Node("Fogwall_Next", origin.transform, Vector3.zero).SetActive(false);
            Node("Fogwall_Prev", origin.transform, Vector3.zero).SetActive(false);
        }
        orbFog.origins = origins;

        // Each biome shell holds the containers of one segment role and its variant; a container carries the
        // biome and owns its segment roots, campfires and amulet-statue spawner.
        Transform[] shells = new Transform[4];
        for (int i = 0; i < shells.Length; i++)
        {
            shells[i] = Node("Biome_" + (i + 1), mapObject.transform, Vector3.zero).transform;
            shells[i].gameObject.AddComponent<BiomeSelector>();
        }
        string[] baseNames = { "Beach", "Tropics", "Alpine", "Caldera", "Volcano" };
        Biome.BiomeType[] baseBiomes = { Biome.BiomeType.Beach, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Volcano, Biome.BiomeType.Volcano };
        int[] statueCategory = { 0, 1, 2, 3, 3 };
        Transform volcanoContainer = Container("Volcano", shells[3], SegmentBase(3), 3, Biome.BiomeType.Volcano, map);
        map.segments = new MapHandler.MapSegment[baseNames.Length];
        for (int i = 0; i < baseNames.Length; i++)
        {
            Transform container = i >= 3 ? volcanoContainer : Container(baseNames[i], shells[i], SegmentBase(i), statueCategory[i], baseBiomes[i], map);
            MapHandler.MapSegment segment = Segment(map, container, baseNames[i], baseBiomes[i], SegmentBase(i), i < 4 ? i + 1 : -1);
            segment.wallNext = i < 4 ? origins[i].transform.Find("Fogwall_Next").gameObject : null;
            segment.wallPrevious = i > 0 ? origins[i - 1].transform.Find("Fogwall_Prev").gameObject : null;
            segment.reconnectSpawnPos = i == 0 ? BeachStart(segment.segmentParent.transform)
                : Node("ReconnectSpawn", segment.segmentParent.transform, new Vector3(0f, 1f, 5f)).transform;
            map.segments[i] = segment;
        }
        Summit(map.segments[4].segmentParent.transform);
        Caldera(map.segments[3].segmentParent.transform);

        // The variants: Roots for Tropics, Mesa for Alpine, Gloom for Caldera and Citadel for the Kiln.
        string[] variantNames = { "Roots", "Mesa", "Gloom", "Citadel" };
        Biome.BiomeType[] variantBiomes = { Biome.BiomeType.Roots, Biome.BiomeType.Mesa, Biome.BiomeType.Gloom, Biome.BiomeType.Citadel };
        Transform gloomContainer = Container("Gloom", shells[3], SegmentBase(3), 3, Biome.BiomeType.Gloom, map);
        map.variantSegments = new MapHandler.MapSegment[variantNames.Length];
        for (int v = 0; v < variantNames.Length; v++)
        {
            int role = v + 1;
            Vector3 at = SegmentBase(role);
            Transform container = v >= 2 ? gloomContainer : Container(variantNames[v], shells[role], at, statueCategory[role], variantBiomes[v], map);
            MapHandler.MapSegment variant = Segment(map, container, variantNames[v], variantBiomes[v], at, role < 3 ? role + 1 : -1);
            if (variantNames[v] == "Gloom")
                variant._segmentCampfire = GloomCampfire(container, at + new Vector3(0f, 20f, 190f));
            variant.isVariant = true;
            container.gameObject.SetActive(false);
            map.variantSegments[v] = variant;
            map.segments[role].hasVariant = true;
            map.segments[role].variantBiomeIndex = v;
        }
        Summit(map.variantSegments[3].segmentParent.transform);
        // The citadel's ambience volume, which the ambience audio fades in there.
        Node("CitadelAmbience", map.variantSegments[3].segmentParent.transform, Vector3.zero).AddComponent<CitadelAmbience>();
        Roots(map.variantSegments[0].segmentParent.transform);
        Mesa(map.variantSegments[1].segmentParent.transform);
        // The alpine's two looks: alternative terrain parents, of which its swapper keeps one.
        Transform looks = Node("Looks", map.segments[2].segmentParent.transform, Vector3.zero).transform;
        looks.gameObject.AddComponent<VariationSwapper>().Variations = new[] { new VariationSwapper.Variation { parent = Node("Ridge", looks, Vector3.zero) }, new VariationSwapper.Variation { parent = Node("Gully", looks, Vector3.zero) } };
        // The beach's jungle vines, strung by the level's spawner.
        Node("Vines", map.segments[0].segmentParent.transform, new Vector3(0f, 10f, 60f)).AddComponent<PropSpawner>().props = new[] { vinePrefab };
        // The gloom's traps: spike traps, moving saws and arrow shooters that the level's spawner places.
        Node("Traps", map.variantSegments[2].segmentParent.transform, new Vector3(0f, 10f, 80f)).AddComponent<PropSpawner>().props = new[] { spikeTrapPrefab, sawPrefab, arrowShooterPrefab };
        // The tropics' waterfalls and the caldera's lava falls, poured by the level's river spawners.
        Node("Waterfalls", map.segments[1].segmentParent.transform, new Vector3(0f, 30f, 100f)).AddComponent<PropSpawner>().props = new[] { RiverPrefab("Waterfall", false) };
        Node("LavaFalls", map.segments[3].segmentParent.transform, new Vector3(0f, 30f, 100f)).AddComponent<PropSpawner>().props = new[] { RiverPrefab("LavaFall", true) };
        Weather(map.segments[1].segmentParent.transform, RunSettings.SETTINGTYPE.BiomeTropics_DisableRain, CharacterAfflictions.STATUSTYPE.Cold);
        Weather(map.variantSegments[0].segmentParent.transform, RunSettings.SETTINGTYPE.BiomeRoots_DisableWind, CharacterAfflictions.STATUSTYPE.Cold);
        Weather(map.segments[2].segmentParent.transform, RunSettings.SETTINGTYPE.BiomeAlpine_DisableSnow, CharacterAfflictions.STATUSTYPE.Cold);
        CalderaCondor(map.segments[3].segmentParent.transform);
        map.respawnThePeak = Node("RespawnThePeak", mapObject.transform, SegmentBase(5)).transform;

        // The progress points: one per segment role and the summit last.
        GameObject progressObject = new GameObject("MountainProgressHandler");
        MountainProgressHandler progress = progressObject.AddComponent<MountainProgressHandler>();
        string[] titles = ProgressTitles;
        Biome.BiomeType[] progressBiomes = { Biome.BiomeType.Beach, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Volcano, Biome.BiomeType.Volcano, Biome.BiomeType.Peak };
        progress.progressPoints = new MountainProgressHandler.ProgressPoint[titles.Length];
        for (int i = 0; i < titles.Length; i++)
            progress.progressPoints[i] = new MountainProgressHandler.ProgressPoint
            {
                transform = Node("Progress_" + titles[i], progressObject.transform, SegmentBase(i) + Vector3.up * 10f).transform,
                title = titles[i],
                biome = progressBiomes[i]
            };

        // Nadir, below the island: the void controller over its container, which holds the segment root (reconnect
        // lift with the four spawn points, the Nadir peak with its bridge and gate, the void water), the ambience
        // and the hero-title trigger.
        GameObject voidController = Node("VOID", mapObject.transform, new Vector3(0f, -400f, 0f));
        VoidBiome voidBiome = voidController.AddComponent<VoidBiome>();
        GameObject nadir = Node("Nadir", voidController.transform, Vector3.zero);
        GameObject nadirSegment = Node("Nadir Segment", nadir.transform, Vector3.zero);
        Transform lift = Node("ReconnectSpawn", nadirSegment.transform, new Vector3(0f, 1f, 0f)).transform;
        voidBiome.spawnPoints = new Transform[4];
        for (int i = 0; i < voidBiome.spawnPoints.Length; i++)
            voidBiome.spawnPoints[i] = Node("Spawn_" + i, lift, new Vector3(2f * i - 3f, 0f, 0f)).transform;
        GameObject nadirPeak = Node("Nadir Peak", nadirSegment.transform, new Vector3(0f, 20f, 80f));
        GameObject nadirBridge = Node("Peak Bridge.001", nadirPeak.transform, Vector3.zero);
        nadirBridge.layer = LayerMask.NameToLayer("Terrain");
        Mesh nadirDeck = new Mesh { name = "Peak Bridge.001" };
        nadirDeck.vertices = new[] { new Vector3(-4f, 0f, -10f), new Vector3(4f, 0f, -10f), new Vector3(-4f, 0f, 10f), new Vector3(4f, 0f, 10f) };
        nadirDeck.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        nadirDeck.RecalculateBounds();
        nadirBridge.AddComponent<MeshFilter>().sharedMesh = nadirDeck;
        nadirBridge.AddComponent<MeshRenderer>().sharedMaterial = Rock();
        nadirBridge.AddComponent<MeshCollider>().sharedMesh = nadirDeck;
        PeakGatePortal gate = Node("Gate", nadirPeak.transform, new Vector3(0f, 0f, 10f)).AddComponent<PeakGatePortal>();
        gate.teleportInstance = ScriptableObject.CreateInstance<SFX_Instance>();
        gate.teleportInstance.clips = new[] { AudioClip.Create("Teleport", 44100, 1, 44100, false) };
        GameObject voidWater = Node("Void Water", nadirSegment.transform, new Vector3(0f, -20f, 0f));
        Node("Surface", voidWater.transform, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("Standard") ?? new Shader("Standard")) { name = "M_Void Water" };
        Node("Void Water Zone", nadirSegment.transform, new Vector3(0f, -20f, 0f)).AddComponent<WaterZone>();
        Node("Ambience", nadir.transform, Vector3.zero).AddComponent<AudioLoop>();
        ForceHeroTextTrigger heroTitle = Node("HeroTitle", nadir.transform, Vector3.zero).AddComponent<ForceHeroTextTrigger>();
        heroTitle.textIndex = "NADIR";
        heroTitle.extents = new Vector3(40f, 20f, 40f);
        DayNightProfile nadirSky = ScriptableObject.CreateInstance<DayNightProfile>();
        nadirSky.name = "Nadir DayNight";
        voidBiome.segment = new MapHandler.MapSegment { _biome = Biome.BiomeType.Peak, _segmentParent = nadirSegment, reconnectSpawnPos = lift, _dayNightProfile = nadirSky };
        nadirSegment.SetActive(false);

        // The island's baked light volume, published for the shaders as the level loads.
        LightVolume light = new GameObject("LightVolume").AddComponent<LightVolume>();
        light.gridRes = new Unity.Mathematics.uint3(4, 4, 4);
        light.raySpacing = 400f;
        light.size = new Vector3(1600f, 1600f, 1600f);
        light.gridOffset = new Vector3(-800f, -600f, -200f);
        light.gridCenter = light.gridOffset + light.size * 0.5f;
        Texture2D[] rgb = new Texture2D[4];
        Texture2D[] alpha = new Texture2D[4];
        for (int z = 0; z < 4; z++)
        {
            rgb[z] = new Texture2D(4, 4, TextureFormat.RGBAHalf, false) { name = "LightMap_RGB_" + z };
            alpha[z] = new Texture2D(4, 4, TextureFormat.R8, false) { name = "LightMap_A_" + z };
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                {
                    rgb[z].SetPixel(x, y, new Color(0.8f, 0.8f, 0.75f, 1f));
                    alpha[z].SetPixel(x, y, new Color(1f, 1f, 1f, 1f));
                }
            rgb[z].Apply();
            alpha[z].Apply();
        }
        light.lightMapData = new CompressableLightMap
        {
            gridRes = new Unity.Mathematics.int3(4, 4, 4),
            gridOffset = light.gridOffset,
            gridCenter = light.gridCenter,
            rgbMapSlices = rgb,
            alphaChannelSlices = alpha,
            hdrDecompressScalar = 1f
        };
        light.LoadLightMapData();

        // Outside the map: the sea floor with its water and the island's edge walls.
        GameObject misc = new GameObject("Misc");
        GameObject water = Node("Water", misc.transform, new Vector3(0f, -5f, 0f));
        GameObject floor = Node("Collision", water.transform, Vector3.zero);
        floor.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
        Node("WaterMesh", misc.transform, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = Rock();
        Node("WaterZone", misc.transform, Vector3.zero).AddComponent<WaterZone>();
        Node("EdgeWalls", misc.transform, Vector3.zero);

        GameObject spawnerObject = new GameObject("CharacterSpawner");
        SceneView(spawnerObject);
        Transform starts = map.segments[0].reconnectSpawnPos.parent;
        Transform[] points = new Transform[starts.childCount];
        for (int i = 0; i < points.Length; i++)
            points[i] = starts.GetChild(i);
        spawnerObject.AddComponent<CharacterSpawner>().spawnPoints = points;

        // The local scout's ambience audio, after the spawner so it starts once the scout is there: the music on
        // the mixer's music group and the stinger source.
        AmbienceAudio ambience = new GameObject("AmbienceAudio").AddComponent<AmbienceAudio>();
        AudioMixer mixer = new AudioMixer { name = "Mixer" };
        ambience.mainMusic = Node("Music", ambience.transform, Vector3.zero).AddComponent<AudioSource>();
        ambience.mainMusic.outputAudioMixerGroup = new AudioMixerGroup(mixer, "Music", new AudioMixerGroup(mixer, "Master"));
        ambience.stingerSource = Node("Stinger", ambience.transform, Vector3.zero).AddComponent<AudioSource>();
    }

    // The beach where the run starts: the crashed plane and the four scouts' start places, where they wake up;
    // returns the first start place.
    private static Transform BeachStart(Transform beach)
    {
        GameObject plane = Node("crashed plane", beach, new Vector3(10f, 0f, 15f));
        plane.AddComponent<EnablingSubstep>();
        // Its fuselage, a child of the same name without the substep, lies across the climb: 12 units long, 4 wide
        // and 5 high, its floor and roof drawn.
        GameObject hull = Node("crashed plane", plane.transform, Vector3.zero);
        Mesh fuselage = new Mesh { name = "crashed plane" };
        fuselage.vertices = new[]
        {
            new Vector3(-6f, 0f, -2f), new Vector3(6f, 0f, -2f), new Vector3(-6f, 0f, 2f), new Vector3(6f, 0f, 2f),
            new Vector3(-6f, 5f, -2f), new Vector3(6f, 5f, -2f), new Vector3(-6f, 5f, 2f), new Vector3(6f, 5f, 2f)
        };
        fuselage.triangles = new[] { 0, 1, 2, 1, 3, 2, 4, 6, 5, 5, 6, 7 };
        fuselage.RecalculateBounds();
        hull.AddComponent<MeshFilter>().sharedMesh = fuselage;
        hull.AddComponent<MeshRenderer>().sharedMaterial = Rock();
        Transform starts = Node("Spawns", beach, new Vector3(0f, 1f, 5f)).transform;
        for (int i = 1; i <= 4; i++)
        {
            SpawnPoint point = Node("SpawnPoint_" + i, starts, new Vector3(2f * i - 5f, 0f, 0f)).AddComponent<SpawnPoint>();
            point.index = i;
            point.startPassedOut = true;
        }
        return starts.GetChild(0);
    }

    // Segment i of the climb starts 200 units further on and 100 units higher than segment i - 1.
    private static Vector3 SegmentBase(int index) => new Vector3(0f, 100f * index, 200f * index);

    // A biome owner in its shell and, under it, the container that owns one or two segment roots and their
    // amulet-statue spawner (the gloom's voices and the volcano's model where the biome has them).
    private static Transform Container(string name, Transform shell, Vector3 position, int statueCategory,
        Biome.BiomeType biomeType, MapHandler map)
    {
        // Like the segments they hold, biome owners and containers stand at the island's origin.
        GameObject owner = Node(name, shell, Vector3.zero);
        Biome biome = owner.AddComponent<Biome>();
        biome.biomeType = biomeType;
        biome.mapHandler = map;
        GameObject container = Node(name + " Segments", owner.transform, Vector3.zero);
        if (biomeType == Biome.BiomeType.Gloom)
        {
            // The gloom's fog field and the voice manager that sends ravens to the perches.
            Peak.Island.GloomVoiceConfuser voices = Node("GloomVoices", container.transform, position).AddComponent<Peak.Island.GloomVoiceConfuser>();
            voices.fogField = Node("GloomFog", container.transform, position + new Vector3(0f, 20f, 100f)).AddComponent<StatusFieldGloom>();
            for (int i = 0; i < 3; i++)
                Node("RavenPerch_" + i, container.transform, position + new Vector3(20f * i - 20f, 30f, 60f * i + 40f)).AddComponent<RavenPerch>();
        }
        if (biomeType == Biome.BiomeType.Volcano)
        {
            // The volcano's model stands beside the segments; the caldera's campfire rests on it.
            GameObject model = Node("VolcanoModel", Node("VolcanoModel", owner.transform, Vector3.zero).transform, position);
            model.layer = LayerMask.NameToLayer("Terrain");
            Mesh mesh = new Mesh { name = "VolcanoModel" };
            mesh.vertices = new[] { new Vector3(-60f, 8f, 150f), new Vector3(60f, 8f, 150f), new Vector3(-60f, 12f, 230f), new Vector3(60f, 12f, 230f) };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            mesh.RecalculateBounds();
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = Rock();
            model.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        GameObject statues = Node("AmuletStatues", container.transform, position + new Vector3(10f, 5f, 100f));
        PropSpawner_AmuletStatues spawner = statues.AddComponent<PropSpawner_AmuletStatues>();
        spawner.statueIndex = statueCategory;
        spawner.props = AmuletStatueProps();
        spawner.nrOfSpawns = 1;
        spawner.rayLength = 200f;
        spawner.layerType = HelperFunctions.LayerType.TerrainMap;
        statues.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        return container.transform;
    }

    // A segment root with its day-night profile and the slope climbed through it and, where the segment ends at a
    // campfire, the campfire's clearing with its spawner and the scout statue's chest; the campfire moves the run on
    // to segment advanceTo (-1: the segment has no campfire).
    private static MapHandler.MapSegment Segment(MapHandler map, Transform container, string name, Biome.BiomeType biomeType,
        Vector3 position, int advanceTo)
    {
        GameObject root = Node(name + " Segment", container, container.InverseTransformPoint(position));
        // The slope climbed through the segment, from below its entry up to its campfire.
        GameObject slope = Node("Terrain", root.transform, Vector3.zero);
        slope.layer = LayerMask.NameToLayer("Terrain");
        Mesh mesh = new Mesh { name = name + " Terrain" };
        mesh.vertices = new[] { new Vector3(-50f, -62f, -10f), new Vector3(50f, -62f, -10f), new Vector3(-50f, 15f, 200f), new Vector3(50f, 15f, 200f) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateBounds();
        slope.AddComponent<MeshFilter>().sharedMesh = mesh;
        slope.AddComponent<MeshRenderer>().sharedMaterial = Rock();
        slope.AddComponent<MeshCollider>().sharedMesh = mesh;
        // The biome's special day: a box over the middle of the segment's climb whose day thickens the fog to the
        // biome's own density.
        SpecialDayZone day = Node("SpecialDay", root.transform, new Vector3(0f, 50f, 100f)).AddComponent<SpecialDayZone>();
        day.bounds = new Bounds(day.transform.position, new Vector3(100f, 100f, 200f));
        day.overrideFog = true;
        day.fogDensity = 0.1f + 0.05f * (int)biomeType;
        DayNightProfile profile = ScriptableObject.CreateInstance<DayNightProfile>();
        profile.name = name + " DayNight";
        if (biomeType == Biome.BiomeType.Gloom)
            profile.globalStaticShaderFloats = new[] { new ShaderParameters { parameter = DayNightManager.ShaderParams.HeightFogHeight, paramValue = position.y + 20f } };
        MapHandler.MapSegment segment = new MapHandler.MapSegment { _biome = biomeType, _segmentParent = root, _dayNightProfile = profile };
        if (advanceTo < 0)
            return segment;
        GameObject group = Node(name + " Campfire", container, container.InverseTransformPoint(position + new Vector3(0f, 20f, 190f)));
        // The level's campfire spawner casts down onto the ground below and holds the campfire it spawned there.
        GameObject spawnerObject = Node("Campfire Spawner", group.transform, Vector3.up * 10f);
        spawnerObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        PropSpawner spawner = spawnerObject.AddComponent<PropSpawner>();
        spawner.props = new[] { CampfirePrefab() };
        spawner.nrOfSpawns = 1;
        spawner.area = Vector2.zero;
        spawner.rayLength = 50f;
        spawner.layerType = HelperFunctions.LayerType.TerrainMap;
        GameObject fire = Node("Campfire", spawnerObject.transform, Vector3.zero);
        fire.transform.position = group.transform.position;
        fire.transform.rotation = Quaternion.identity;
        SceneView(fire);
        Campfire lit = fire.AddComponent<Campfire>();
        lit.advanceToSegment = (global::Segment)advanceTo;
        spawner.SpawnedProps.Add(fire);
        GameObject wrapper = Node("RespawnChest", group.transform, new Vector3(3f, 0f, 0f));
        SceneView(wrapper);
        StatueChest(wrapper.transform);
        if (advanceTo == 1)
            Node("Backpack Spawner", group.transform, new Vector3(-3f, 0f, 1f)).AddComponent<SingleItemSpawner>().prefab = BackpackPrefab();
        if (container.parent.Find("VolcanoModel") == null)
        {
            // The flat ground of the campfire's clearing: static terrain that stays active with the campfire and ends the
            // segment under its fog wall.
            GameObject flat = Node("Campfire Ground", group.transform, Vector3.zero);
            flat.layer = LayerMask.NameToLayer("Terrain");
            Mesh ground = new Mesh { name = name + " Campfire Ground" };
            ground.vertices = new[] { new Vector3(-15f, 0f, -15f), new Vector3(15f, 0f, -15f), new Vector3(-15f, 0f, 15f), new Vector3(15f, 0f, 15f) };
            ground.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            ground.RecalculateBounds();
            flat.AddComponent<MeshCollider>().sharedMesh = ground;
        }
        segment._segmentCampfire = group;
        return segment;
    }

    // The caldera's shore, where the rocks are spawned on the terrain, and its lava river that rises and falls.
    private static void Caldera(Transform root)
    {
        PropSpawner shore = Node("Beach", Node("Rocks", root, Vector3.zero).transform, new Vector3(0f, 10f, 150f)).AddComponent<PropSpawner>();
        shore.raycastPosition = false;
        shore.nrOfSpawns = 20;
        shore.layerType = HelperFunctions.LayerType.TerrainMap;
        GameObject river = Node("River", root, new Vector3(0f, -10f, 100f));
        river.AddComponent<Lava>().height = 2f;
        Node("Surface", river.transform, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = Rock();
        AnimationClip tide = new AnimationClip { name = "LavaRiseAndFall", frameRate = 10f };
        tide.SetCurve("", typeof(Transform), "m_LocalPosition.y",
            new AnimationCurve(new Keyframe(0f, -10f), new Keyframe(30f, 5f), new Keyframe(60f, -10f)));
        river.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "River", clips = new[] { tide } };
        // The volcano's eruptions, spawned between the spawner's start and stop points.
        GameObject vents = Node("EruptionSpawner", root, new Vector3(0f, 10f, 100f));
        SceneView(vents);
        Node("Start", vents.transform, Vector3.zero);
        Node("Stop", vents.transform, Vector3.forward * 50f);
        vents.AddComponent<EruptionSpawner>().eruption = eruptionPrefab;
    }

    // The roots' plateau props with the cave variant's spore mushrooms, at the count the level was authored with.
    private static void Roots(Transform root)
    {
        Transform plateau = Node("PlateauProps", root, Vector3.zero).transform;
        Transform cave = Node("- Cave Mania Variant", plateau, Vector3.zero).transform;
        PropSpawner spores = Node("SporeShrooms (1)", cave, new Vector3(0f, 5f, 80f)).AddComponent<PropSpawner>();
        spores.nrOfSpawns = 100200;
        // The hot spore cloud below the plateau, which the roots' wind switches off.
        GameObject cloud = Node("SporeCloud", plateau, new Vector3(0f, -50f, 100f));
        cloud.AddComponent<WindAffectedStatusEmitter>().statusType = CharacterAfflictions.STATUSTYPE.Spores;
        cloud.AddComponent<DisableBasedOnRunSettings>().disableIfSettingDisabled = RunSettings.SETTINGTYPE.BiomeHot_DisableHotSpores;
        // The beetles and the mushroom zombies' spawn markers the roots' spawners choose from.
        Node("Beetles", plateau, new Vector3(0f, 5f, 120f)).AddComponent<PropSpawner>().props = new[] { beetlePrefab };
        Node("Zombie Spawners", plateau, new Vector3(0f, 5f, 140f)).AddComponent<PropSpawner>().props = new[] { zombieMarker };
    }

    // A segment's storm zone - the tropics' rain, the roots' wind, the alpine snow - switched off by its run setting.
    private static void Weather(Transform root, RunSettings.SETTINGTYPE setting, CharacterAfflictions.STATUSTYPE status)
    {
        GameObject storm = Node("WindChillZone", root, Vector3.zero);
        SceneView(storm);
        WindChillZone zone = storm.AddComponent<WindChillZone>();
        zone.disableIfSettingDisabled = setting;
        zone.statusType = status;
    }

    // The mesa's tumbleweed spawners, its tornado spawner with the points the tornados start from, and its pitons.
    private static void Mesa(Transform root)
    {
        GameObject tumblers = Node("Tumblers", Node("Props", Node("Platteau", root, Vector3.zero).transform, Vector3.zero).transform, new Vector3(0f, 10f, 100f));
        tumblers.AddComponent<DisableBasedOnRunSettings>().disableIfSettingDisabled = RunSettings.SETTINGTYPE.TumbleWeeds;
        tumblers.AddComponent<NetworkedObjectSpawner>().objToSpawn = Resources.Load<GameObject>("tumbleweed");
        GameObject tornados = Node("Tornados", Node("Misc", root, Vector3.zero).transform, new Vector3(0f, 10f, 100f));
        SceneView(tornados);
        tornados.AddComponent<TornadoSpawner>();
        Node("Point_0", Node("TornadoPoints", tornados.transform, Vector3.zero).transform, Vector3.zero);
        Node("Pitons", root, new Vector3(0f, 10f, 60f)).AddComponent<PropSpawner>().props = new[] { pitonPrefab };
    }

    // The caldera's condor, circling high above its tall lava pillar, with its nest beside it.
    private static void CalderaCondor(Transform root)
    {
        Transform pillar = Node("LavaPillar_ExtraTall", Node("UltraTall", root.Find("Rocks"), Vector3.zero).transform, new Vector3(0f, 150f, 100f)).transform;
        GameObject bird = Node("Condor", pillar, Vector3.zero);
        SceneView(bird);
        bird.AddComponent<DisableBasedOnRunSettings>().disableIfSettingDisabled = RunSettings.SETTINGTYPE.Condor;
        Condor condor = bird.AddComponent<Condor>();
        condor.view = bird.GetComponent<PhotonView>();
        condor.rb = bird.AddComponent<Rigidbody>();
        condor.anim = bird.AddComponent<Animator>();
        condor.anim.runtimeAnimatorController = new RuntimeAnimatorController { name = "Condor" };
        condor.nest = Node("Nest", pillar, Vector3.down * 5f);
        condor.dragToPoint = Node("DragPoint", bird.transform, Vector3.down).transform;
        condor.carryTrigger = Node("CarryTrigger", bird.transform, Vector3.down).AddComponent<CapsuleCollider>();
        condor.carryTrigger.isTrigger = true;
        Skin(bird.transform, 54);
    }

    // A river poured along its spline, a prefab in no scene: lava burns and knocks back where it is touched, water
    // pushes down and cools along its stream.
    private static GameObject RiverPrefab(string name, bool lava)
    {
        using (PlayerLoop.AssetScope())
        {
            GameObject prefab = new GameObject(name);
            LavaRiver river = prefab.AddComponent<LavaRiver>();
            river.endRock = Node("EndRock", prefab.transform, Vector3.forward * 10f);
            GameObject extrude = Node("Extrude", prefab.transform, Vector3.zero);
            extrude.AddComponent<SplineContainer>();
            extrude.AddComponent<SplineExtrude>().Container = extrude.GetComponent<SplineContainer>();
            extrude.AddComponent<MeshRenderer>().sharedMaterial = Rock();
            if (lava)
            {
                extrude.AddComponent<MeshCollider>();
                extrude.AddComponent<CollisionModifier>().statusType = CharacterAfflictions.STATUSTYPE.Hot;
                return prefab;
            }
            river.spawnAlongSpline = new GameObject(name + " Stream");
            river.spawnAlongSpline.AddComponent<WaterfallTrigger>();
            StatusEmitter cooling = river.spawnAlongSpline.AddComponent<StatusEmitter>();
            cooling.statusType = CharacterAfflictions.STATUSTYPE.Hot;
            cooling.amount = -0.05f;
            return prefab;
        }
    }

    // A skinned mesh under root, bound to the given number of bones under root's armature.
    private static void Skin(Transform root, int bones)
    {
        Transform armature = Node("Armature", root, Vector3.zero).transform;
        Transform[] chain = new Transform[bones];
        Matrix4x4[] poses = new Matrix4x4[bones];
        for (int i = 0; i < bones; i++)
        {
            chain[i] = Node("Bone_" + i, armature, Vector3.up * (0.1f * i)).transform;
            poses[i] = Matrix4x4.identity;
        }
        Mesh mesh = new Mesh { name = root.name + " Skin" };
        mesh.vertices = new[] { Vector3.zero, Vector3.up, Vector3.forward };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.bindposes = poses;
        mesh.RecalculateBounds();
        SkinnedMeshRenderer skin = Node("Mesh", root, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.sharedMaterial = Rock();
        skin.bones = chain;
        skin.rootBone = chain[0];
    }

    // The creatures the island's spawners bring in - the beetle, the piton, the mushroom zombie, the tornado, the
    // tumbleweed and the climbers' hanging rope - prefabs in no scene, the network ones known to Resources and the prefab pool.
    private static void RegisterActors()
    {
        if (beetlePrefab != null)
            return;
        using (PlayerLoop.AssetScope())
        {
            beetlePrefab = new GameObject("Beetle");
            beetlePrefab.AddComponent<PhotonView>();
            beetlePrefab.AddComponent<Rigidbody>();
            beetlePrefab.AddComponent<BoxCollider>();
            beetlePrefab.AddComponent<PhysicsSyncer>();
            Beetle beetle = beetlePrefab.AddComponent<Beetle>();
            beetle.visuals = Node("Visuals", beetlePrefab.transform, Vector3.zero).transform;
            Skin(beetle.visuals, 8);
            beetle.mesh = beetle.visuals.Find("Mesh");
            beetle.anim = beetle.visuals.gameObject.AddComponent<Animator>();
            beetle.anim.runtimeAnimatorController = new RuntimeAnimatorController { name = "Beetle" };
            beetle.bonkPoint = Node("BonkPoint", beetlePrefab.transform, Vector3.forward).transform;

            // The mesa's piton: a pickaxe handle that cracks while a scout hangs from it, and its model.
            pitonPrefab = new GameObject("ShittyPiton");
            pitonPrefab.AddComponent<PhotonView>();
            pitonPrefab.AddComponent<ClimbHandle>().isPickaxe = true;
            pitonPrefab.AddComponent<BoxCollider>().size = Vector3.one * 0.35f;
            ShittyPiton piton = pitonPrefab.AddComponent<ShittyPiton>();
            piton.crack = Node("Crack", pitonPrefab.transform, Vector3.zero);
            piton.crack.SetActive(false);
            piton.vfx = Node("BreakVFX", pitonPrefab.transform, Vector3.zero);
            piton.vfx.SetActive(false);
            Node("Piton", pitonPrefab.transform, Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = Rock();

            // The gloom's spike trap: spikes that rise through their poses, a solid support and a hitbox whose blow strikes when it is switched on.
            spikeTrapPrefab = new GameObject("SpikeTrap");
            Peak.SpikeTrap trap = spikeTrapPrefab.AddComponent<Peak.SpikeTrap>();
            trap.view = spikeTrapPrefab.AddComponent<PhotonView>();
            trap.spikes = Node("Spikes", spikeTrapPrefab.transform, Vector3.down).transform;
            trap.restSpikeTF = Node("Rest", spikeTrapPrefab.transform, Vector3.down).transform;
            trap.readySpikeTF = Node("Ready", spikeTrapPrefab.transform, Vector3.down * 0.3f).transform;
            trap.activeSpikeTF = Node("Active", spikeTrapPrefab.transform, Vector3.up * 0.5f).transform;
            GameObject support = Node("Support", spikeTrapPrefab.transform, Vector3.zero);
            support.layer = LayerMask.NameToLayer("Map");
            trap.selfCollider = support.AddComponent<BoxCollider>();
            trap.hitbox = Node("Hitbox", spikeTrapPrefab.transform, Vector3.up * 0.5f);
            trap.hitbox.SetActive(false);
            AOE blow = trap.hitbox.AddComponent<AOE>();
            blow.useSingleDirection = true;
            blow.singleDirectionForwardTF = Node("Forward", trap.hitbox.transform, Vector3.up).transform;
            blow.range = 2f;
            blow.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            blow.statusAmount = 0.25f;
            // The gloom's moving saw: a blade on its path, heard when it cuts.
            sawPrefab = new GameObject("MovingSaw");
            Peak.MovingSawBlade saw = sawPrefab.AddComponent<Peak.MovingSawBlade>();
            saw.path = Node("Path", sawPrefab.transform, Vector3.zero).AddComponent<UnityEngine.Splines.SplineContainer>();
            saw.sawBlade = Node("Blade", sawPrefab.transform, Vector3.zero);
            saw.sawBladeVisual = Node("Visual", saw.sawBlade.transform, Vector3.zero);
            saw.hitSound = ScriptableObject.CreateInstance<SFX_Instance>();
            saw.hitSound.clips = new[] { AudioClip.Create("SawHit", 44100, 1, 44100, false) };

            // The gloom's arrow shooter: its view observing it, the hazard switch of the run settings (none names traps), a muzzle
            // with its warning line, the arrow shown while loaded, its trail, the shot and empty puffs, and the shot sound.
            arrowShooterPrefab = new GameObject("ArrowShooter");
            ArrowShooter shooter = arrowShooterPrefab.AddComponent<ArrowShooter>();
            arrowShooterPrefab.AddComponent<PhotonView>().ObservedComponents = new List<Component> { shooter };
            arrowShooterPrefab.AddComponent<DisableBasedOnRunSettings>().disableIfSettingDisabled = RunSettings.SETTINGTYPE.TumbleWeeds;
            shooter.shooter = Node("Muzzle", arrowShooterPrefab.transform, Vector3.forward * 0.5f).transform;
            shooter.lineRenderer = Node("WarningLine", shooter.shooter, Vector3.zero).AddComponent<LineRenderer>();
            shooter.lineRenderer.useWorldSpace = false;
            shooter.lineRenderer.sharedMaterial = new Material(Rock()) { name = "M_ArrowWarning" };
            shooter.colorblindLineMaterial = new Material(shooter.lineRenderer.sharedMaterial) { name = "M_ArrowWarningColorblind" };
            shooter.arrowPrefab = new GameObject("Arrow");
            shooter.arrowPrefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Arrow" };
            shooter.arrowPrefab.AddComponent<MeshRenderer>().sharedMaterial = Rock();
            shooter.trailParticles = new GameObject("ArrowTrail").AddComponent<ParticleSystem>();
            ParticleSystem.MainModule trail = shooter.trailParticles.main;
            trail.loop = false;
            shooter.firedParticles = Node("Fired", shooter.shooter, Vector3.zero).AddComponent<ParticleSystem>();
            shooter.emptyParticles = Node("Empty", shooter.shooter, Vector3.zero).AddComponent<ParticleSystem>();
            SFX_Instance shot = ScriptableObject.CreateInstance<SFX_Instance>();
            shot.clips = new[] { AudioClip.Create("ArrowShot", 44100, 1, 44100, false) };
            shooter.shotSFX = new[] { shot };

            // The beach's jungle vine: its view and its one-material model.
            vinePrefab = new GameObject("JungleVine");
            vinePrefab.AddComponent<PhotonView>();
            vinePrefab.AddComponent<JungleVine>();
            GameObject vineModel = Node("Mesh", vinePrefab.transform, Vector3.zero);
            vineModel.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Vine" };
            vineModel.AddComponent<MeshRenderer>().sharedMaterial = Rock();

            // The caldera's eruption: a burst of heat that clears itself away.
            eruptionPrefab = new GameObject("Eruption");
            eruptionPrefab.AddComponent<RemoveAfterSeconds>().seconds = 5f;
            StatusEmitter heat = eruptionPrefab.AddComponent<StatusEmitter>();
            heat.statusType = CharacterAfflictions.STATUSTYPE.Hot;
            heat.radius = 10f;

            GameObject zombie = NetworkResource("MushroomZombie");
            zombie.AddComponent<Character>();
            zombie.AddComponent<CharacterSyncer>();
            Node("Head", zombie.transform, Vector3.up).AddComponent<PhotonView>();
            Skin(zombie.transform, 120);
            zombieMarker = new GameObject("ZombieSpawner");
            zombieMarker.AddComponent<MushroomZombieSpawner>().mushroomZombiePrefab = zombie.AddComponent<MushroomZombie>();

            GameObject tornado = NetworkResource("Tornado");
            tornado.AddComponent<PhotonTransformView>();
            tornado.AddComponent<PhotonCleanupHelper>();
            tornado.AddComponent<Tornado>().tornadoSFX = Node("SFX", tornado.transform, Vector3.zero);
            Skin(tornado.transform, 1);

            GameObject tumbleweed = NetworkResource("tumbleweed");
            tumbleweed.AddComponent<Rigidbody>();
            tumbleweed.AddComponent<SphereCollider>();
            tumbleweed.AddComponent<PhotonRigidbodyView>();
            tumbleweed.AddComponent<PhotonCleanupHelper>();
            tumbleweed.AddComponent<TumbleWeed>();
            RemoveAfterSeconds lifetime = tumbleweed.AddComponent<RemoveAfterSeconds>();
            lifetime.seconds = 30f;
            lifetime.photonRemove = true;

            GameObject rope = NetworkResource("RopeDynamic");
            Rope hanging = rope.AddComponent<Rope>();
            RopeSyncer syncer = rope.AddComponent<RopeSyncer>();
            rope.GetComponent<PhotonView>().ObservedComponents = new List<Component> { syncer };
            rope.AddComponent<RopeClimbingAPI>();
            RopeBoneVisualizer visual = rope.AddComponent<RopeBoneVisualizer>();
            Skin(rope.transform, 40);
            visual.boneRoot = rope.transform.Find("Armature").gameObject;
            visual.ropeMaterial = new Material(Shader.Find("Standard") ?? new Shader("Standard")) { name = "M_Rope" };
            visual.ghostMaterial = new Material(Shader.Find("Standard") ?? new Shader("Standard")) { name = "M_RopeGhost" };
            hanging.ropeSegmentPrefab = new GameObject("RopeSegment");
            hanging.ropeSegmentPrefab.AddComponent<Rigidbody>();
            hanging.ropeSegmentPrefab.AddComponent<ConfigurableJoint>();
            hanging.ropeSegmentPrefab.AddComponent<CapsuleCollider>();
            hanging.ropeSegmentPrefab.AddComponent<RopeSegment>();
            hanging.remoteSegmentPrefab = new GameObject("RemoteRopeSegment");
            hanging.remoteSegmentPrefab.AddComponent<CapsuleCollider>();
            hanging.remoteSegmentPrefab.AddComponent<RopeSegment>();
        }
    }

    // A prefab with its network view, loaded by its address from Resources and the prefab pool.
    private static GameObject NetworkResource(string address)
    {
        GameObject prefab = new GameObject(address);
        prefab.AddComponent<PhotonView>();
        Resources.Assets[address] = prefab;
        if (PhotonNetwork.PrefabPool is DefaultPool pool)
            pool.ResourceCache[address] = prefab;
        return prefab;
    }

    // The gloom's campfire, built into the level rather than spawned: the fire with its safe zone against the gloom
    // and the marshmallows for one to four scouts, followed by the scout statue's chest.
    private static GameObject GloomCampfire(Transform container, Vector3 position)
    {
        GameObject fire = Node("Gloom Campfire", container, container.InverseTransformPoint(position));
        SceneView(fire);
        fire.AddComponent<Campfire>().advanceToSegment = global::Segment.TheKiln;
        fire.AddComponent<GloomSafeZone>();
        for (int players = 1; players <= 4; players++)
        {
            GameObject marshmallow = Node("Marshmallow_" + players, fire.transform, new Vector3(players - 2.5f, 0f, 1.5f));
            SceneView(marshmallow);
            BerryBush bush = marshmallow.AddComponent<BerryBush>();
            bush.playersInRoomRequirement = players;
            bush.spawnPool = SpawnPool.Marshmallow;
            bush.spawnMode = global::Spawner.SpawnMode.Random;
            bush.spawnOnStart = true;
            bush.possibleBerries = Vector2.one;
            bush.spawnSpots = new List<Transform> { marshmallow.transform };
        }
        GameObject wrapper = Node("RespawnChest", container, container.InverseTransformPoint(position + new Vector3(4f, 0f, 0f)));
        SceneView(wrapper);
        StatueChest(wrapper.transform);
        return fire;
    }

    // A scout statue's chest, which brings back the dead scouts at their base camp.
    private static RespawnChest StatueChest(Transform parent)
    {
        GameObject chestObject = Node("RespawnChest", parent, Vector3.zero);
        SceneView(chestObject);
        RespawnChest chest = chestObject.AddComponent<RespawnChest>();
        chest.spawnPool = SpawnPool.Respawn;
        chest.spawnMode = global::Spawner.SpawnMode.Random;
        chest.centerItemsVisually = true;
        chest.skeleton = Node("Skeleton", chestObject.transform, Vector3.zero);
        return chest;
    }

    // The summit that ends the climb: the peak's handler, and its bridge - a deck turned across the climb with the
    // raised mouth the climbers come up to - with the amulet scout statue standing on it.
    private static void Summit(Transform terminalRoot)
    {
        GameObject peak = Node("Summit", terminalRoot, new Vector3(0f, 120f, 230f));
        PeakHandler handler = peak.AddComponent<PeakHandler>();
        // Its end branches: the cutscenes (with the scoutmaster and the flare box), the special day's lighting at
        // the summit, and the peak sequence; and the two cloud rings around it.
        handler.endCutscene = Node("EndCutscene", peak.transform, Vector3.zero);
        handler.scoutmaster = Node("Scoutmaster", handler.endCutscene.transform, Vector3.zero);
        handler.endCutsceneFinal = Node("EndCutscene_Final", peak.transform, Vector3.zero);
        handler.flareBox = Node("FlareBox", handler.endCutsceneFinal.transform, Vector3.zero);
        handler.endCutsceneFinalSpecialDay = Node("EndCutscene_Final_SpecialDay", peak.transform, Vector3.zero);
        handler.normalSpecialDay = Node("SpecialDay Peak", peak.transform, Vector3.zero);
        SpecialDayZone zone = handler.normalSpecialDay.AddComponent<SpecialDayZone>();
        zone.bounds = new Bounds(peak.transform.position, new Vector3(100f, 100f, 100f));
        GameObject sun = Node("Directional Light", handler.normalSpecialDay.transform, Vector3.up * 50f);
        zone.specialLight = sun.AddComponent<Light>();
        sun.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalLightData>();
        handler.peakSequence = Node("PeakSequence", peak.transform, Vector3.zero);
        foreach (string ring in new[] { "Cloud Ring (1)", "Cloud Ring (2)" })
        {
            GameObject clouds = Node(ring, peak.transform, Vector3.down * 20f);
            clouds.AddComponent<ParticleSystem>();
            clouds.AddComponent<ParticleSystemRenderer>();
            clouds.AddComponent<ParticleSystemCenter>();
        }
        GameObject bridge = Node("Peak Bridge", peak.transform, Vector3.zero);
        bridge.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        bridge.layer = LayerMask.NameToLayer("Terrain");
        Mesh mesh = new Mesh { name = "Peak Bridge" };
        mesh.vertices = new[]
        {
            new Vector3(-4f, 1f, 0f), new Vector3(4f, 1f, 0f), new Vector3(-4f, 1f, 20f), new Vector3(4f, 1f, 20f),
            new Vector3(-4f, 0f, 20f), new Vector3(4f, 0f, 20f)
        };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 3, 5, 4, 2, 3 };
        mesh.RecalculateBounds();
        bridge.AddComponent<MeshFilter>().sharedMesh = mesh;
        bridge.AddComponent<MeshRenderer>().sharedMaterial = Rock();
        bridge.AddComponent<MeshCollider>().sharedMesh = mesh;

        GameObject statueObject = Node("AmuletScoutStatue", peak.transform, new Vector3(10f, 1f, 0f));
        PhotonView view = statueObject.AddComponent<PhotonView>();
        ScoutStatue statue = statueObject.AddComponent<ScoutStatue>();
        view.ObservedComponents = new List<Component> { statue };
        statue.view = view;
        Node("Mesh", statueObject.transform, Vector3.zero);
        statue.gemSpot = Node("StrangeGemSpot", statueObject.transform, new Vector3(0f, 1f, 1f)).transform;
        Node("Amulets", statueObject.transform, Vector3.zero);
    }

    // The material the island's rock and ground are drawn with.
    private static Material Rock()
    {
        if (rock == null)
            rock = new Material(Shader.Find("Standard") ?? new Shader("Standard")) { name = "M_Rock" };
        return rock;
    }

    // The campfire the level's campfire spawners place; a prefab in no scene.
    private static GameObject CampfirePrefab()
    {
        if (campfirePrefab != null)
            return campfirePrefab;
        using (PlayerLoop.AssetScope())
        {
            campfirePrefab = new GameObject("Campfire");
            campfirePrefab.AddComponent<PhotonView>();
            campfirePrefab.AddComponent<Campfire>();
        }
        return campfirePrefab;
    }

    // The backpack found at the first campfire; a prefab in no scene.
    private static GameObject BackpackPrefab()
    {
        if (backpackPrefab == null)
            using (PlayerLoop.AssetScope())
                backpackPrefab = ItemPrefab<Backpack>("Backpack", 201).gameObject;
        return backpackPrefab;
    }

    // The items the scenes' spawners hand out, in the item database and the network's prefab pool: the amulets,
    // the backpack, the campfires' marshmallows and the statue chests' bandages.
    private static void RegisterItems()
    {
        AmuletStatueProps();
        BackpackPrefab();
        using (PlayerLoop.AssetScope())
        {
            ItemPrefab<Item>("Marshmallow", 200).gameObject.AddComponent<LootData>().spawnPools = SpawnPool.Marshmallow;
            ItemPrefab<Item>("Bandages", 202).gameObject.AddComponent<LootData>().spawnPools = SpawnPool.Respawn;
        }
        LootData.AllSpawnWeightData = null;
    }

    // An item prefab with its network view, known to the item database and to the prefab pool by name.
    private static T ItemPrefab<T>(string name, ushort id) where T : Item
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<PhotonView>();
        T item = prefab.AddComponent<T>();
        item.itemID = id;
        SingletonAsset<ItemDatabase>.Instance.Register(item);
        if (PhotonNetwork.PrefabPool is DefaultPool pool)
        {
            pool.ResourceCache[name] = prefab;
            pool.ResourceCache["0_Items/" + name] = prefab;
        }
        return item;
    }

    // The four statue props every amulet spawner chooses from, one per amulet kind; prefabs in no scene.
    private static GameObject[] AmuletStatueProps()
    {
        if (amuletStatueProps != null)
            return amuletStatueProps;
        string[] kinds = { "Amulet_Fire", "Amulet_Stone", "Amulet_Water", "Amulet_Wind" };
        GameObject[] props = new GameObject[kinds.Length];
        using (PlayerLoop.AssetScope())
        {
            for (int i = 0; i < kinds.Length; i++)
            {
                Item item = ItemPrefab<Item>(kinds[i], (ushort)(100 + i));
                item.gameObject.AddComponent<AmuletBase>().amuletIndex = i;
                props[i] = new GameObject("AmuletStatue_" + i);
                FakeItem fake = Node("FakeItem", props[i].transform, Vector3.up).AddComponent<FakeItem>();
                fake.itemName = kinds[i];
                fake.realItemPrefab = item;
            }
        }
        return amuletStatueProps = props;
    }

    // The HUD manager and the pause menu: a page handler with the pause main page and the pause settings page.
    private static void InGameMenus()
    {
        GameObject guiObject = new GameObject("GAME");
        GUIManager gui = guiObject.AddComponent<GUIManager>();
        RectTransform canvas = Canvas("Canvas_HUD", guiObject.transform);
        gui.heroText = Label("HeroText", canvas, string.Empty);
        gui.quicksaveNotice = Label("QuicksaveNotice", canvas, "SAVED").gameObject;
        Label("AscentUI", canvas, string.Empty).gameObject.AddComponent<AscentUI>();

        RectTransform pauseRoot = Stretch(Ui("PauseMenu", canvas));
        UIPageHandler handler = pauseRoot.gameObject.AddComponent<UIPageHandler>();
        RectTransform mainPage = Stretch(Ui("PauseMainPage", pauseRoot));
        PauseMenuMainPage pause = mainPage.gameObject.AddComponent<PauseMenuMainPage>();
        pause.Init(handler);
        RectTransform options = Ui("Options", Ui("MainPage", mainPage));
        ImageButton("UI_MainMenuButton_Resume", options, "RESUME");
        ImageButton("UI_MainMenuButton_Settings", options, "SETTINGS");
        ImageButton("UI_MainMenuButton_LeaveGame", options, "SAVE AND QUIT");
        gui.pauseMenuMainPage = mainPage.gameObject;
        mainPage.gameObject.SetActive(false);
        RectTransform settingsPage = Stretch(Ui("PauseSettingsPage", pauseRoot));
        settingsPage.gameObject.AddComponent<PauseMenuSettingsMenuPage>().Init(handler);
        SettingsPanel(settingsPage, pause);
        settingsPage.gameObject.SetActive(false);
    }

    // The shared settings panel: header, tabs, the settings content and the Back button, which returns to the parent page.
    private static void SettingsPanel(RectTransform page, UIPage parent)
    {
        RectTransform panel = Stretch(Ui("SharedSettingsMenu", page));
        SharedSettingsMenu menu = panel.gameObject.AddComponent<SharedSettingsMenu>();
        Label("Text", Ui("Header", panel), "SETTINGS");
        RectTransform content = Ui("Content", panel);
        RectTransform tabs = Ui("TABS", content);
        tabs.gameObject.AddComponent<SettingsTABS>();
        foreach (string tab in new[] { "General", "Accessibility", "Graphics", "Audio", "Controls" })
        {
            Button button = ImageButton(tab, tabs, tab.ToUpperInvariant());
            SettingsTABSButton state = button.gameObject.AddComponent<SettingsTABSButton>();
            state.text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            state.SelectedGraphic = Ui("Selected", button.transform).gameObject;
        }
        Ui("GlyphLeft", tabs);
        Ui("GlyphRight", tabs);
        menu.m_settingsContentParent = Ui("Parent", content);
        menu.m_settingsCellPrefab = SettingsCell();
        RectTransform back = (RectTransform)ImageButton("UI_MainMenuButton_LeaveGame (2)", panel, "BACK").transform;
        back.sizeDelta = new Vector2(200f, 67f);
        back.anchoredPosition = new Vector2(0f, -400f);
        back.GetComponent<Button>().onClick.AddListener(() => parent.PageHandler.TransistionToPage(parent, new SetActivePageTransistion()));
    }

    // The row prefab the settings panel fills its content with, one per setting, and the controls its cells take; prefabs in no scene.
    private static GameObject SettingsCell()
    {
        if (settingsCell != null)
            return settingsCell;
        using (PlayerLoop.AssetScope())
        {
            RectTransform cell = Ui("SettingsCell", null);
            cell.sizeDelta = new Vector2(1200f, 60f);
            SettingsUICell ui = cell.gameObject.AddComponent<SettingsUICell>();
            ui.m_text = Label("Text", cell, string.Empty);
            ui.m_text.fontSize = 28f;
            ui.m_settingsContentParent = Ui("Control", cell);
            settingsCell = cell.gameObject;
            // The game's cell asset: the control that each kind of setting gets in its row.
            InputCellMapper cells = ScriptableObject.CreateInstance<InputCellMapper>();
            cells.EnumSettingCell = Ui("EnumSettingCell", null).gameObject;
            cells.EnumSettingCell.AddComponent<TMP_Dropdown>();
            cells.FloatSettingCell = Ui("FloatSettingCell", null).gameObject;
            cells.FloatSettingCell.AddComponent<Slider>();
            TMP_InputField input = Ui("StringSettingCell", null).gameObject.AddComponent<TMP_InputField>();
            input.textComponent = Label("Text", input.transform, string.Empty);
            input.placeholder = Label("Placeholder", input.transform, string.Empty);
            cells.StringSettingCell = input.gameObject;
            ButtonSettingUI button = Ui("ButtonSettingCell", null).gameObject.AddComponent<ButtonSettingUI>();
            button.button = ImageButton("Button", button.transform, string.Empty);
            cells.ButtonSettingCell = button.gameObject;
        }
        return settingsCell;
    }

    // The scouts' spawn: a spawn point and the spawner that puts the local scout there.
    private static void Spawner(Vector3 position)
    {
        GameObject point = new GameObject("SpawnPoint");
        point.transform.position = position;
        point.AddComponent<SpawnPoint>();
        GameObject spawnerObject = new GameObject("CharacterSpawner");
        SceneView(spawnerObject);
        spawnerObject.AddComponent<CharacterSpawner>().spawnPoints = new[] { point.transform };
    }

    private static void Camera()
    {
        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        MainCamera main = cameraObject.AddComponent<MainCamera>();
        main.cam = cameraObject.AddComponent<UnityEngine.Camera>();
    }

    private static void SceneView(GameObject target)
    {
        target.AddComponent<PhotonView>().sceneViewId = ++sceneViewIds;
    }

    private static GameObject Node(string name, Transform parent, Vector3 localPosition)
    {
        GameObject node = new GameObject(name);
        if (parent != null)
            node.transform.SetParent(parent, false);
        node.transform.localPosition = localPosition;
        return node;
    }

    private static RectTransform Canvas(string name, Transform parent)
    {
        RectTransform canvas = Stretch(Ui(name, parent));
        canvas.gameObject.AddComponent<UnityEngine.Canvas>();
        canvas.sizeDelta = parent is RectTransform ? Vector2.zero : new Vector2(1920f, 1080f);
        return canvas;
    }

    private static RectTransform Ui(string name, Transform parent)
    {
        GameObject node = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            node.transform.SetParent(parent, false);
            node.layer = parent.gameObject.layer;
        }
        else
            node.layer = LayerMask.NameToLayer("UI");
        return (RectTransform)node.transform;
    }

    private static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    private static TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (font == null)
        {
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Menu Font SDF";
            fontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field") ?? new Shader("TextMeshPro/Distance Field"));
            fontMaterial.name = "Menu Font SDF Material";
        }
        label.font = font;
        label.fontSharedMaterial = fontMaterial;
        label.text = text;
        return label;
    }

    private static Button ImageButton(string name, Transform parent, string text)
    {
        RectTransform rect = Ui(name, parent);
        rect.sizeDelta = new Vector2(200f, 67f);
        Image image = rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (text != null)
            Label("Text", rect, text);
        return button;
    }

    // A developer note's text: the sizing text with its message, panels and caret.
    private static TextMeshProUGUI NoteText(RectTransform note)
    {
        TextMeshProUGUI text = Label("Text (TMP)", note, string.Empty);
        Label("MESSAGE", text.transform, string.Empty);
        Ui("Panel", text.transform).gameObject.AddComponent<Image>();
        Ui("Panel (1)", text.transform).gameObject.AddComponent<Image>();
        RectTransform caret = Ui("Caret", text.transform);
        Ui("Panel (3)", caret).gameObject.AddComponent<Image>();
        Ui("Panel (2)", caret).gameObject.AddComponent<Image>();
        return text;
    }

}
