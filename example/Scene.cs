/*
 * Builds the manager object, three marker objects, two prefabs under an inactive Prefabs object
 * (the projectile and a map cell) and the custom maps screen. Private fields are wired by
 * reflection while their objects are inactive. Each object is activated only after its fields are
 * set. `Settle` then drives `EngineLoop` frames until the scene is at rest. The returned `Scene`
 * keeps the objects that `Program` reads and drives.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds what the game's scenes hold, as Unity loads them: each object's components, with their
/// [SerializeField] fields set as the Inspector would, before the object becomes active.
/// </summary>
public class Scene
{
    public CustomMeshImporter Importer;
    public CustomMapsHandler MapsScreen;
    public Transform Grid;
    public GameObject NoMapsText;
    public Transform Arrow;
    public Text[] PanelTexts;
    public Image PanelImage;
    public Text Message;
    public GameObject Projectile;

    /// <summary>
    /// Empties the engine's scene and builds the game's.
    /// </summary>
    public static Scene Load()
    {
        EngineLoop.Clear();
        Scene scene = new Scene();
        // Prefabs sit under an inactive object, out of the running scene.
        GameObject prefabs = Inactive("Prefabs", null);

        // Stays inactive until every component is added and wired, so none of their `Awake`
        // methods run with empty fields.
        GameObject managers = Inactive("Managers", null);
        managers.AddComponent<SteamManager>();
        managers.AddComponent<ObjReader>();
        scene.Importer = managers.AddComponent<CustomMeshImporter>();
        Set(scene.Importer, "StandardMaterial", new Material(Shader.Find("Standard")) { name = "Standard" });
        Set(scene.Importer, "TransparanetMaterial", new Material(Shader.Find("Standard")) { name = "Transparent", color = new Color(1, 1, 1, 0.5f) });
        managers.AddComponent<Manager>();
        scene.Message = Child("Message", managers.transform).AddComponent<Text>();
        Set(managers.AddComponent<DisplayManager>(), "mMessageText", scene.Message);
        managers.SetActive(true);

        // Built active at the root only so that `Program` can find each by type.
        new GameObject("Directional Light").AddComponent<DirectionalLight>();
        new GameObject("Spawn Position").AddComponent<DRM_PositionTAG>();
        new GameObject("Gizmo").AddComponent<DefaultGizmoType>();

        // The projectile is active itself but inactive in the hierarchy, so its components stay
        // idle until `Program` instantiates a copy.
        scene.Projectile = Child("Projectile", prefabs.transform);
        DesProj desProj = scene.Projectile.AddComponent<DesProj>();
        desProj.rig = scene.Projectile.AddComponent<Rigidbody>();
        desProj.piece = Child("Piece", scene.Projectile.transform);
        desProj.shards = Inactive("Shards", scene.Projectile.transform);
        // Three shard bodies under the inactive Shards object; `Fire` prints each one's velocity.
        desProj.rigs = new Rigidbody[3];
        for (int i = 0; i < desProj.rigs.Length; i++)
        {
            desProj.rigs[i] = Child("Shard " + i, desProj.shards.transform).AddComponent<Rigidbody>();
        }

        // The cell's own `Text` serves as its `mMapNameText`.
        GameObject cell = Child("CustomMapCell", prefabs.transform);
        Set(cell.AddComponent<AssignCustomMapInfo>(), "mMapNameText", cell.AddComponent<Text>());

        GameObject screen = Inactive("CustomMapsScreen", null);
        scene.Arrow = Child("Arrow", screen.transform).transform;
        scene.Arrow.gameObject.AddComponent<AscendingCustomMapArrow>();
        GameObject panel = Child("SelectedMap", screen.transform);
        SelectedCustomMap selected = panel.AddComponent<SelectedCustomMap>();
        // Each entry names both a child object and the `SelectedCustomMap` field it fills, and its
        // place here is its place in `PanelTexts`.
        string[] panelFields = { "mMapName", "mDescription", "mAuthor", "mLikes", "mUploaded", "mUpdated" };
        scene.PanelTexts = new Text[panelFields.Length];
        for (int i = 0; i < panelFields.Length; i++)
        {
            scene.PanelTexts[i] = Child(panelFields[i], panel.transform).AddComponent<Text>();
            Set(selected, panelFields[i], scene.PanelTexts[i]);
        }
        scene.PanelImage = panel.AddComponent<Image>();
        Set(selected, "mMapImage", scene.PanelImage);

        scene.MapsScreen = screen.AddComponent<CustomMapsHandler>();
        scene.Grid = Child("Grid", screen.transform).transform;
        scene.NoMapsText = Inactive("NoMapsFoundText", screen.transform);
        Transform[] arrowPositions = new Transform[4];
        for (int i = 0; i < arrowPositions.Length; i++)
        {
            arrowPositions[i] = Child("SortColumn " + i, screen.transform).transform;
            // Columns sit 100 apart on x at height 400, so column 2 is at (200, 400, 0).
            arrowPositions[i].position = new Vector3(100 * i, 400, 0);
        }
        Set(scene.MapsScreen, "mCustomMapsGrid", scene.Grid);
        Set(scene.MapsScreen, "mCustomMapCell", cell);
        // A 1x1 sprite that the selected-map panel shows for maps without a preview.
        Set(scene.MapsScreen, "mDefaultMapSprite", Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f)));
        Set(scene.MapsScreen, "mArrowPositions", arrowPositions);
        Set(scene.MapsScreen, "mNoMapsFoundText", scene.NoMapsText);
        screen.SetActive(true);
        return scene;
    }

    /// <summary>
    /// Runs frames until no coroutine runs, then a few more for Steam's call results.
    /// </summary>
    public static void Settle()
    {
        while (EngineLoop.RunFrame())
        {
        }
        // A Steam result reaches its handler on the frame after its call. A handler that starts
        // another call, as `CustomMapInfo`'s constructor does for its preview, needs one more
        // frame for that one.
        for (int i = 0; i < 3; i++)
        {
            EngineLoop.RunFrame();
        }
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent);
        return obj;
    }

    private static GameObject Inactive(string name, Transform parent)
    {
        GameObject obj = Child(name, parent);
        obj.SetActive(false);
        return obj;
    }

    private static void Set(object target, string field, object value)
    {
        // Only private instance fields declared on the target's own type are searched. A name that
        // matches none, or is spelled differently from the declaration, makes `GetField` return
        // null and `SetValue` throw `NullReferenceException`.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
