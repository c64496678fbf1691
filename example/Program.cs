/*
 * Loads and settles the scene, prints the loaded custom models, the three marker objects and the
 * maps screen, then reads commands until end of input or "quit". Each line splits into a command
 * word and an argument. Maps-screen commands end in `break`, which leads to a settle and a reprint
 * of the screen. `fire`, `model`, `load` and unknown words print their own output and skip the
 * reprint with `continue`. A command that throws prints its message, and the screen is still
 * settled and reprinted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Does the engine's part: builds the scene, runs frames, and passes on the player's commands from
/// standard input, one a line, printing what the screen shows after each.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Scene scene = Scene.Load();
        // Runs the scene to rest so that what `Start` and the Steam call results fill in is there
        // before the first print.
        Scene.Settle();
        Console.WriteLine("Custom models: " + string.Join(", ", scene.Importer.CustomObjectsLoaded.Select(model => model.P_ObjectName)));
        Console.WriteLine("Markers: " + Object.FindObjectOfType<DirectionalLight>().name + ", " + Object.FindObjectOfType<DRM_PositionTAG>().name + ", " + Object.FindObjectOfType<DefaultGizmoType>().name);
        PrintMapsScreen(scene);
        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            // The limit of 2 keeps spaces inside the argument, so "search red car" gives the
            // command "search" and the argument "red car".
            string[] words = line.Split(' ', 2);
            // With no argument, the parsing commands get an empty string, and `int.Parse` of it
            // throws `FormatException`, which the catch prints.
            string argument = words.Length > 1 ? words[1] : string.Empty;
            try
            {
                switch (words[0])
                {
                    case "fire":
                        // The invariant culture reads "2.5" as 2.5 whatever the machine's locale.
                        Fire(scene, float.Parse(argument, CultureInfo.InvariantCulture));
                        // `continue` skips the settle and reprint, since `Fire` runs its own
                        // frames and prints them.
                        continue;
                    case "model":
                        PrintModel(scene.Importer.GetObjectByName(argument));
                        continue;
                    case "load":
                        Console.WriteLine("Loaded: " + string.Join(", ", scene.Importer.LoadObjectsFromFolder(new DirectoryInfo(argument)).Select(model => model.P_ObjectName)));
                        continue;
                    case "refresh":
                        scene.MapsScreen.SearchForNewMaps();
                        break;
                    case "workshop":
                        scene.MapsScreen.OpenSteamWorkshop();
                        break;
                    case "sort":
                        scene.MapsScreen.CustomMapSortingChanged(int.Parse(argument));
                        break;
                    case "search":
                        scene.MapsScreen.OnSearchStringChanged(argument);
                        break;
                    case "select":
                        // Submitting with a cell of the grid as the selected object stands for the
                        // player picking that cell; the index is the one `PrintMapsScreen` shows
                        // in brackets.
                        scene.MapsScreen.OnSubmit(new BaseEventData { selectedObject = scene.Grid.GetChild(int.Parse(argument)).gameObject });
                        break;
                    case "play":
                        scene.MapsScreen.PlaySelectedMap();
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + words[0]);
                        continue;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
            // Reached after every `break` and after an error.
            Scene.Settle();
            PrintMapsScreen(scene);
        }
    }

    // Spawns a projectile, lets its hold pass, then delivers collisions as the physics engine would.
    private static void Fire(Scene scene, float force)
    {
        // The prefab is active itself but sits under the inactive Prefabs object; the copy has no
        // parent, so it runs in the scene.
        DesProj projectile = Object.Instantiate(scene.Projectile).GetComponent<DesProj>();
        projectile.f = force;
        Collision collision = new Collision { impactForceSum = new Vector3(0, 0, force) };
        for (int frame = 1; frame <= 6; frame++)
        {
            EngineLoop.RunFrame();
            Console.WriteLine("Frame " + frame + ": velocity " + projectile.rig.velocity);
            // A collision after the second frame falls inside the hold, and the print shows
            // whether the piece reacted to it. The same `Collision` is sent again after all six
            // frames.
            if (frame == 2)
            {
                projectile.gameObject.SendMessage("OnCollisionEnter", collision);
                Console.WriteLine("Collision during the hold: piece active " + projectile.piece.activeSelf);
            }
        }
        projectile.gameObject.SendMessage("OnCollisionEnter", collision);
        Console.WriteLine("Collision: piece active " + projectile.piece.activeSelf + ", shards active " + projectile.shards.activeSelf);
        foreach (Rigidbody shard in projectile.rigs)
        {
            Console.WriteLine("  " + shard.name + ": velocity " + shard.velocity);
        }
        // `GameObject.Find` gives null when no active object has that name, which prints "none".
        Console.WriteLine("Destruction sound: " + (GameObject.Find("destructionSound(Clone)")?.name ?? "none"));
    }

    private static void PrintModel(GameObject model)
    {
        Mesh mesh = model.GetComponent<MeshFilter>().mesh;
        // `triangles` holds three vertex indices per triangle, so 36 entries print as 12
        // triangles.
        Console.WriteLine(model.name + ": " + mesh.vertices.Length + " vertices, " + mesh.triangles.Length / 3 + " triangles");
        foreach (Material material in model.GetComponent<Renderer>().materials)
        {
            Console.WriteLine("  material " + material.name + " (" + material.shader.name + ")");
        }
    }

    private static void PrintMapsScreen(Scene scene)
    {
        Console.WriteLine("Custom maps:");
        if (scene.NoMapsText.activeSelf)
        {
            Console.WriteLine("  No maps found");
        }
        for (int i = 0; i < scene.Grid.childCount; i++)
        {
            CustomMapInfo map = scene.Grid.GetChild(i).GetComponent<AssignCustomMapInfo>().MapInfo;
            // The cell's `Text` is the one `AssignCustomMapInfo.Init` fills with the map name,
            // since `Scene` wires the cell's own `Text` into it.
            Console.WriteLine("  [" + i + "] " + scene.Grid.GetChild(i).GetComponent<Text>().text + " | " + map.AuthorName + " | " + map.Likes + " likes");
        }
        // `AscendingCustomMapArrow.SetNewPosition` sets the y scale to 1 when ascending and -1
        // when descending.
        Console.WriteLine("Sort arrow: at " + scene.Arrow.position + ", pointing " + (scene.Arrow.localScale.y > 0 ? "up" : "down"));
        Sprite image = scene.PanelImage.sprite;
        // Prints the texts in the order name, description, author, likes, uploaded, updated. A map
        // without a preview gets the screen's default sprite, so it shows "image 1x1".
        Console.WriteLine("Selected: " + string.Join(" | ", scene.PanelTexts.Select(text => text.text)) + (image == null ? "" : " | image " + image.texture.width + "x" + image.texture.height));
        Console.WriteLine("Message: " + scene.Message.text);
        if (Manager.Instance().CurrentMap != null)
        {
            Console.WriteLine("Playing: " + Manager.Instance().CurrentMap.MapName);
        }
    }
}
