using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs, run through the scene that the example builds, each in a new $STUBS_HOME.
/// </summary>
public class GameTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty temporary home.
    /// Tests share process-wide state (this environment variable and the engine's static scene),
    /// which is why parallel runs are switched off for the assembly.
    /// </summary>
    private readonly string mHome = Directory.CreateTempSubdirectory().FullName;

    public GameTests()
    {
        // Set before any scene is built, since the Steam stub reads its files from this folder.
        Environment.SetEnvironmentVariable("STUBS_HOME", mHome);
    }

    [Fact]
    public void ProjectileIsHeldThenLaunchedOnceThenBreaksIntoShards()
    {
        Scene scene = Scene.Load();
        DesProj projectile = Object.Instantiate(scene.Projectile).GetComponent<DesProj>();
        projectile.f = 20;
        projectile.rig.velocity = new Vector3(1, 2, 3);
        Collision hit = new Collision { impactForceSum = new Vector3(0, 0, 7) };
        for (int frame = 1; frame <= 4; frame++)
        {
            EngineLoop.RunFrame();
            // Held: zero velocity for four frames, though spawned moving at (1,2,3).
            Assert.Equal(new Vector3(0, 0, 0), projectile.rig.velocity);
        }
        projectile.gameObject.SendMessage("OnCollisionEnter", hit);
        // A hit during the hold leaves the piece whole.
        Assert.True(projectile.piece.activeSelf);
        Assert.False(projectile.shards.activeSelf);

        // Two more frames end the hold. The launch is f = 20 along (1,2,3) normalized, about
        // (5.35, 10.69, 16.04).
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        // Launched along the velocity it was spawned with.
        Assert.True((projectile.rig.velocity + new Vector3(1, 2, 3).normalized * -20).magnitude < 1e-3f);
        projectile.gameObject.SendMessage("OnCollisionEnter", hit);
        Assert.False(projectile.piece.activeSelf);
        // activeInHierarchy, so the shards and every parent above them are active.
        Assert.True(projectile.shards.activeInHierarchy);
        // Each shard moves against the impact, so (0,0,7) gives (0,0,-7).
        Assert.All(projectile.rigs, shard => Assert.Equal(new Vector3(0, 0, -7), shard.velocity));
        Assert.NotNull(GameObject.Find("destructionSound(Clone)"));
    }

    [Fact]
    public void MarkerComponentsAreFoundByType()
    {
        Scene.Load();
        Assert.Equal("Spawn Position", Object.FindObjectOfType<DRM_PositionTAG>().name);
        Assert.Equal("Gizmo", Object.FindObjectOfType<DefaultGizmoType>().name);
        Assert.Equal("Directional Light", Object.FindObjectOfType<DirectionalLight>().name);
        // The markers sit on separate objects.
        Assert.Null(Object.FindObjectOfType<DRM_PositionTAG>().GetComponent<DefaultGizmoType>());
    }

    [Fact]
    public void ModelsLoadAtStartWithOrWithoutMtlAndBrokenOnesAreSkipped()
    {
        WriteModels("persistent/CustomModels");
        // Its face names vertices 2 and 3, which it lacks. This model is skipped and the other two
        // still load.
        Write("persistent/CustomModels/broken/broken.obj", "v 0 0 0\nf 1 2 3\n");
        Scene scene = Scene.Load();
        Scene.Settle();

        Assert.Equal(new[] { "crate", "rock" }, scene.Importer.CustomObjectsLoaded.Select(model => model.P_ObjectName).OrderBy(name => name));
        Material[] crate = scene.Importer.CustomObjectsLoaded.First(model => model.P_ObjectName == "crate").P_Object.GetComponent<Renderer>().materials;
        Assert.Equal(new[] { "Wood", "Glass" }, crate.Select(material => material.name));
        // Glass takes its alpha from "d 0.5". Wood, which has no d, stays opaque.
        Assert.Equal(new[] { 1f, 0.5f }, crate.Select(material => material.color.a));
        Assert.All(crate, material => Assert.Equal("Standard", material.shader.name));
        GameObject rock = scene.Importer.CustomObjectsLoaded.First(model => model.P_ObjectName == "rock").P_Object;
        Assert.Equal(4, rock.GetComponent<MeshFilter>().mesh.vertices.Length);
        // The quad "f 1 2 3 4" becomes two triangles that share the first vertex, with OBJ's
        // 1-based indices made 0-based.
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, rock.GetComponent<MeshFilter>().mesh.triangles);
        Assert.Equal("Standard", rock.GetComponent<Renderer>().materials.Single().shader.name);
    }

    [Fact]
    public void LoadedModelIsFoundByNameWhateverTheCase()
    {
        WriteModels("persistent/CustomModels");
        Scene scene = Scene.Load();
        Scene.Settle();

        // The object takes its name from the "o Crate" line, while P_ObjectName is "crate". Lookup
        // ignores case.
        Assert.Equal("Crate", scene.Importer.GetObjectByName("CRATE").name);
        Assert.Throws<Exception>(() => scene.Importer.GetObjectByName("missing"));
    }

    [Fact]
    public void MapModelsLoadAndThoseWithMtlAreCopied()
    {
        WriteModels("map/models");
        Scene scene = Scene.Load();
        Scene.Settle();

        CustomObjectHolder[] loaded = scene.Importer.LoadObjectsFromFolder(new DirectoryInfo(Path.Combine(mHome, "map/models")));
        Assert.Equal(new[] { "crate", "rock" }, loaded.Select(model => model.P_ObjectName).OrderBy(name => name));
        // Only the model with an .mtl is copied into the custom models folder.
        Assert.True(File.Exists(info.CUSTOM_MODELS_PATH + "/crate/crate.mtl"));
        Assert.False(Directory.Exists(info.CUSTOM_MODELS_PATH + "/rock"));

        // Loaded again, each model is already loaded: the returned holders keep the loaded objects.
        CustomObjectHolder[] again = scene.Importer.LoadObjectsFromFolder(new DirectoryInfo(Path.Combine(mHome, "map/models")));
        Assert.All(again, model => Assert.Same(scene.Importer.GetObjectByName(model.P_ObjectName), model.P_Object));
    }

    [Fact]
    public void SubscribedAndLocalMapsAreListedOnceWithTheirDetails()
    {
        WriteWorld();
        Scene scene = Scene.Load();
        Scene.Settle();

        // Three subscribed maps and two local ones, with Island in both, give four cells.
        Assert.Equal(new[] { "Castle", "Desert", "Forest", "Island" }, Cells(scene).OrderBy(name => name));
        Assert.True(File.Exists(info.STEAM_WORKSHOP_PATH + "/1/Castle.map"));
        CustomMapInfo castle = Map(scene, "Castle");
        Assert.Equal(new[] { "Alice", "5", "A big castle" }, new[] { castle.AuthorName, castle.Likes, castle.Description });
        // DateSubbed comes from the item's Added value, in seconds since the Unix epoch.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), castle.DateSubbed);
    }

    [Fact]
    public void NothingIsListedWithoutSteam()
    {
        Scene scene = Scene.Load();
        Scene.Settle();

        Assert.Equal(0, scene.Grid.childCount);
        // Without Steam, the no-maps text stays hidden as well.
        Assert.False(scene.NoMapsText.activeSelf);
    }

    [Fact]
    public void WithoutWorkshopMapsLocalMapsAreListedAndSorted()
    {
        Write("steam.json", "{\"AppId\": 397950, \"User\": 100, \"Items\": []}");
        Write("persistent/Maps/Beta/Beta.map", "beta");
        Write("persistent/Maps/Alpha/Alpha.map", "alpha");
        Scene scene = Scene.Load();
        Scene.Settle();
        // Choosing 1 first makes 0 a new choice, which lists names in alphabetical order. Choosing
        // the same one again would flip it.
        scene.MapsScreen.CustomMapSortingChanged(1);
        scene.MapsScreen.CustomMapSortingChanged(0);
        Scene.Settle();

        Assert.Equal(new[] { "Alpha", "Beta" }, Cells(scene));

        // A Workshop folder holding only an unsubscribed map still shows the local maps.
        Write("steamapps/workshop/content/397950/9/Old.map", "old");
        scene.MapsScreen.SearchForNewMaps();
        Scene.Settle();
        Assert.Equal(new[] { "Alpha", "Beta" }, Cells(scene).OrderBy(name => name));
    }

    [Fact]
    public void WorkshopFolderWithoutMapThrowsAndLaterSearchStillRuns()
    {
        Write("steam.json", "{\"AppId\": 397950, \"User\": 100, \"Items\": [{\"Id\": 5, \"Title\": \"Broken\", \"Owner\": 100}]}");
        Write("workshop/5/readme.txt", "no map");
        Scene scene = Scene.Load();
        Scene.Settle();
        // Item 5's content has no .map, so the first search throws.
        Assert.Throws<Exception>(() => scene.MapsScreen.SearchForNewMaps());

        // Putting the map straight into the installed folder lets the next search list it.
        File.WriteAllText(info.STEAM_WORKSHOP_PATH + "/5/Broken.map", "map");
        scene.MapsScreen.SearchForNewMaps();
        Scene.Settle();
        Assert.Equal(new[] { "Broken" }, Cells(scene));
    }

    [Fact]
    public void WorkshopOpensInTheOverlay()
    {
        Scene scene = Scene.Load();
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        scene.MapsScreen.OpenSteamWorkshop();
        Console.SetOut(console);

        Assert.Contains("http://steamcommunity.com/workshop/browse?appid=397950", output.ToString());
    }

    [Fact]
    public void EachSortOrdersTheGridAndTheSameChoiceFlipsIt()
    {
        WriteWorld();
        Scene scene = Scene.Load();
        Scene.Settle();

        Sort(scene, 1);
        // The order follows likes of 12, 5 and 1, with the local-only Forest last.
        Assert.Equal(new[] { "Island", "Castle", "Desert", "Forest" }, Cells(scene));
        // Column 1 is at x = 100. The first pick of a column shows y = -1, and the second pick
        // shows 1.
        Assert.Equal((100f, -1f), (scene.Arrow.position.x, scene.Arrow.localScale.y));
        Sort(scene, 1);
        Assert.Equal(new[] { "Forest", "Desert", "Castle", "Island" }, Cells(scene));
        Assert.Equal(1f, scene.Arrow.localScale.y);
        Sort(scene, 0);
        Assert.Equal(new[] { "Castle", "Desert", "Forest", "Island" }, Cells(scene));
        Sort(scene, 2);
        // Forest, a local map, shows the user's own persona as its author, as Island does.
        Assert.Equal(new[] { "Alice", "Bob", "Me", "Me" }, Cells(scene).Select(name => Map(scene, name).AuthorName));
        Sort(scene, 3);
        Assert.Equal(new[] { "Forest", "Desert", "Castle", "Island" }, Cells(scene));
    }

    [Fact]
    public void SearchFiltersByNameWhateverTheCase()
    {
        WriteWorld();
        Scene scene = Scene.Load();
        Scene.Settle();

        scene.MapsScreen.OnSearchStringChanged("aND");
        Scene.Settle();
        // "aND" matches only Island, since case is ignored.
        Assert.Equal(new[] { "Island" }, Cells(scene));
        scene.MapsScreen.OnSearchStringChanged("");
        Scene.Settle();
        Assert.Equal(4, scene.Grid.childCount);
    }

    [Fact]
    public void SelectingAMapShowsItsDetailsAndPreview()
    {
        WriteWorld();
        Scene scene = Scene.Load();
        Scene.Settle();

        Select(scene, "Castle");
        string[] shown = scene.PanelTexts.Select(text => text.text).ToArray();
        Assert.Equal(new[] { "Castle", "A big castle", "Alice", "5" }, shown.Take(4));
        // Uploaded and updated come from Created and Updated, printed with DateTime.ToString in
        // the current culture.
        Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40).ToString(), shown[4]);
        Assert.Equal(new DateTime(2022, 4, 15, 5, 20, 0).ToString(), shown[5]);
        Assert.Equal((4, 3), (scene.PanelImage.sprite.texture.width, scene.PanelImage.sprite.texture.height));
        Select(scene, "Forest");
        // Forest has no preview, so the default sprite is shown.
        Assert.Same(scene.MapsScreen.DefaultMapSprite, scene.PanelImage.sprite);
    }

    [Fact]
    public void PlayNeedsASelectedMapAndPlaysIt()
    {
        WriteWorld();
        Scene scene = Scene.Load();
        Scene.Settle();

        scene.MapsScreen.PlaySelectedMap();
        Assert.Equal("No Map Is Selected!", scene.Message.text);
        Assert.Null(Manager.Instance().CurrentMap);
        Select(scene, "Desert");
        scene.MapsScreen.PlaySelectedMap();
        Assert.Equal("Desert", Manager.Instance().CurrentMap.MapName);
    }

    private void Write(string path, string text)
    {
        string file = Path.Combine(mHome, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    // A model with an .mtl, one of whose materials is transparent, and a quad without one.
    private void WriteModels(string folder)
    {
        Write(folder + "/crate/crate.obj", "mtllib crate.mtl\no Crate\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nusemtl Wood\nf 1/1/1 2/2/1 3/3/1\nusemtl Glass\nf 1//1 3//1 4//1\n");
        Write(folder + "/crate/crate.mtl", "newmtl Wood\nKd 0.5 0.3 0.1\nnewmtl Glass\nKd 0 0 1\nd 0.5\n");
        Write(folder + "/rock/rock.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n");
    }

    // Three subscribed items (one of them the user's own Island, one with a 4x3 preview), and two
    // local maps, one of them the published Island.
    private void WriteWorld()
    {
        Write("steam.json", @"{""AppId"": 397950, ""User"": 100, ""Personas"": {""100"": ""Me"", ""200"": ""Alice"", ""300"": ""Bob""}, ""Items"": [
            {""Id"": 1, ""Title"": ""Castle"", ""Description"": ""A big castle"", ""Owner"": 200, ""Subscriptions"": 5, ""Created"": 1600000000, ""Updated"": 1650000000, ""Added"": 1700000000, ""Preview"": ""castle.tga""},
            {""Id"": 2, ""Title"": ""Island"", ""Description"": ""My island"", ""Owner"": 100, ""Subscriptions"": 12, ""Added"": 1710000000},
            {""Id"": 3, ""Title"": ""Desert"", ""Description"": ""Sand"", ""Owner"": 300, ""Subscriptions"": 1, ""Added"": 1690000000}]}");
        Write("workshop/1/Castle.map", "castle");
        Write("workshop/2/Island.map", "island");
        Write("workshop/3/Desert.map", "desert");
        Write("persistent/Maps/Island/Island.map", "island");
        Write("persistent/Maps/Forest/Forest.map", "forest");
        File.WriteAllBytes(Path.Combine(mHome, "castle.tga"), new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 3, 0, 24, 0 }.Concat(new byte[36]).ToArray());
    }

    private static string[] Cells(Scene scene)
    {
        return Enumerable.Range(0, scene.Grid.childCount).Select(i => scene.Grid.GetChild(i).GetComponent<Text>().text).ToArray();
    }

    private static CustomMapInfo Map(Scene scene, string name)
    {
        return Enumerable.Range(0, scene.Grid.childCount).Select(i => scene.Grid.GetChild(i).GetComponent<AssignCustomMapInfo>().MapInfo).First(map => map.MapName == name);
    }

    private static void Sort(Scene scene, int method)
    {
        scene.MapsScreen.CustomMapSortingChanged(method);
        Scene.Settle();
    }

    private static void Select(Scene scene, string name)
    {
        int cell = Array.IndexOf(Cells(scene), name);
        scene.MapsScreen.OnSubmit(new BaseEventData { selectedObject = scene.Grid.GetChild(cell).gameObject });
    }
}
