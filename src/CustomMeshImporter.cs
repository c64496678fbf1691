/*
 * Loads .obj models from subfolders of a models folder into GameObjects, each wrapped in a
 * CustomObjectHolder named after its folder and kept in mCustomObjectsLoaded. Init, started
 * through InitLoading, does this as a coroutine for the game's custom models folder and pauses a
 * frame before each conversion. LoadObjectsFromFolder does it in one call for a map's folder,
 * drops duplicates by name and copies folders carrying a .mtl into the custom models folder. Both
 * paths reassign the Standard shader to the loaded materials, and GetObjectByName later looks
 * objects up in the shared list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Handles loading of custom 3dmodels from disk.
/// </summary>
public class CustomMeshImporter : Singleton<CustomMeshImporter>
{
    /// <summary>
    /// Shared by both loaders and by GetObjectByName; entries are appended here and never removed.
    /// </summary>
    private List<CustomObjectHolder> mCustomObjectsLoaded = new List<CustomObjectHolder>();

    public List<CustomObjectHolder> CustomObjectsLoaded
    {
        get
        {
            return mCustomObjectsLoaded;
        }
    }
    /// <summary>
    /// Both endings are matched with EndsWith, so case must match.
    /// </summary>
    private const string MODEL_FILE_ENDING = ".obj";
    private const string MTL_FILE_ENDING = ".mtl";

    // the default materials assigned to custom object
    [SerializeField]
    Material StandardMaterial;
    /// <summary>
    /// Passed with StandardMaterial to ObjReader only for models that come with a .mtl file.
    /// </summary>
    [SerializeField]
    Material TransparanetMaterial;


    /// <summary>
    /// Initializes importer
    /// </summary>
    public void InitLoading()
    {
        // Returns at once; the list fills over later frames as the coroutine advances.
        StartCoroutine(Init());
    }

    /// <summary>
    /// Init custom model Importer, Reads all .obj files and loads them into memory for use in maps.
    /// </summary>
    IEnumerator Init()
    {
        // Realtime clock, unaffected by time scale, used only to log the total load time.
        float timeStamp = Time.realtimeSinceStartup;
        Debug.Log("Begin loading custom meshes: " + timeStamp + "  Frame: " + Time.frameCount);

        string customModelPath = info.CUSTOM_MODELS_PATH;
        Debug.Log("Custom Model Path: " + customModelPath);
        DirectoryInfo dir = new DirectoryInfo(customModelPath);
        // A missing folder is created, then one frame passes before the scan continues.
        if (!dir.Exists)
        {
            Directory.CreateDirectory(customModelPath);
            yield return null;
        }
        DirectoryInfo[] dirInfo = dir.GetDirectories();
        for (int folderIndex = 0; folderIndex < dirInfo.Length; folderIndex++)
        {
            FileInfo[] directoryFiles = dirInfo[folderIndex].GetFiles();
            if (directoryFiles.Length == 0)
            {
                continue;
            }
            // Per-folder state is reset so one folder's paths do not carry into the next.
            FileInfo objFile = null;
            FileInfo currentFile = null;
            string objPath = string.Empty;
            string mtlPath = string.Empty;

            // If a folder has several .obj or .mtl files, the last one enumerated of each kind
            // wins.
            for (int i = 0; i < directoryFiles.Length; ++i)
            {
                currentFile = directoryFiles[i];
                if (currentFile.Name.EndsWith(MODEL_FILE_ENDING))
                {
                    objPath = currentFile.FullName;
                    objFile = currentFile;
                    Debug.Log("Found Object Text: " + currentFile.FullName + "File nr nr in directory: " + i);
                }
                else if (currentFile.Name.EndsWith(MTL_FILE_ENDING))
                {
                    mtlPath = currentFile.FullName;
                    Debug.Log("Found Mtl Text: " + currentFile.FullName + "File nr in directory: " + i);
                }
            }
            Debug.Log("Begin Loading mesh for: " + currentFile.DirectoryName + "  :  FRAME: " + Time.frameCount);
            // A .mtl path picks the branch: with one, ObjReader gets both default materials;
            // without one, the file is converted with no materials passed.
            if (!String.IsNullOrEmpty(mtlPath))
            {
                // only objcreator created objects have mtl textures, Therefor the transparant shader is applied as well with these.
                Debug.Log("Loading meshes from: " + objPath);
                Debug.Log("Loading materials from: " + mtlPath);

                // Waits one frame before each conversion so folders are spread across frames.
                yield return null;

                // A missing ObjReader ends the whole coroutine, leaving later folders unloaded.
                ObjReader currentObjReader = ObjReader.use;
                if (currentObjReader == null)
                {
                    Debug.LogError("ObjReader is not initialized: ");
                    yield break;
                }

                GameObject[] newGameObject;
                try
                {
                    newGameObject = currentObjReader.ConvertFile(objPath, true, StandardMaterial, TransparanetMaterial);
                }
                catch (Exception e)
                {
                    // A failed conversion skips just this folder and the loop moves to the next.
                    Debug.LogError("Error loading custom model: Skipping" + e.Message);
                    continue;
                }
                Debug.Log("Loaded objects for dir nr: " + folderIndex);

                for (int i = 0; i < newGameObject.Length; i++)
                {
                    // The shader needs to be reapplied
                    Shader standardShader = Shader.Find("Standard");
                    // Shader.Find only resolves shaders included in the build; if Standard is
                    // absent, loading stops with an exception.
                    if (standardShader == null)
                    {
                        throw new Exception("Cannot find Standard shader!");
                    }

                    Renderer[] renderers = newGameObject[i].GetComponentsInChildren<Renderer>();
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        // materials returns this renderer's own material instances, so changing
                        // their shader affects only this object.
                        Material[] loadedMaterials = renderers[j].materials;
                        for (int k = 0; k < loadedMaterials.Length; k++)
                        {
                            loadedMaterials[k].shader = standardShader;
                        }
                    }


                    // The holder is named after the folder, so several objects from one file share
                    // a name.
                    mCustomObjectsLoaded.Add(new CustomObjectHolder(newGameObject[i], objFile.Directory.Name));
                }
            }
            else
            {
                // If model is made outside of game, we need to give all faces a material. (mtl not existent)
                yield return null;
                GameObject[] newGameObject;
                try
                {
                    newGameObject = ObjReader.use.ConvertFile(objPath, false);
                }
                catch (Exception e)
                {
                    Debug.LogError("Error loading custom model: Skipping" + e.Message);
                    continue;
                }

                for (int i = 0; i < newGameObject.Length; i++)
                {
                    Transform currObj = newGameObject[i].transform;
                    // The shader needs to be reapplied
                    Shader standardShader = Shader.Find("Standard");
                    if (standardShader == null)
                    {
                        throw new Exception("Cannot find Standard shader!");
                    }
                    // Passing true also reaches renderers on inactive children.
                    foreach (Renderer currRenderer in currObj.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material currMaterial in currRenderer.materials)
                        {
                            currMaterial.shader = standardShader;
                        }
                    }
                    mCustomObjectsLoaded.Add(new CustomObjectHolder(newGameObject[i], objFile.Directory.Name));
                }
            }

            // NOTE: No yieldreturn here due to large lag spike when chunking.
        }
        float elapsedTime = Time.realtimeSinceStartup - timeStamp;
        Debug.Log("Loading Custom models complete: Took: " + elapsedTime + " Seconds for: " + mCustomObjectsLoaded.Count + " Objects");
    }

    /// <summary>
    /// Loads objects from map in a given folder.
    /// Used for when screenshotting a custom map
    /// </summary>
    /// <param name="modelFolder"></param>
    /// <returns></returns>
    public CustomObjectHolder[] LoadObjectsFromFolder(DirectoryInfo modelFolder)
    {
        // Runs in one call with no frame pauses, and a conversion error propagates to the caller
        // instead of skipping the folder.
        float timeStamp = Time.realtimeSinceStartup;
        Debug.Log("Begin loading custom meshes: " + timeStamp + "  Frame: " + Time.frameCount);

        List<CustomObjectHolder> customObjects = new List<CustomObjectHolder>();

        // Each direct subfolder of modelFolder is treated as one model; files directly in
        // modelFolder are not read.
        DirectoryInfo[] dirInfo = modelFolder.GetDirectories();
        for (int folderIndex = 0; folderIndex < dirInfo.Length; folderIndex++)
        {
            FileInfo[] directoryFiles = dirInfo[folderIndex].GetFiles();
            if (directoryFiles.Length == 0)
            {
                continue;
            }
            FileInfo objFile = null;
            FileInfo currentFile = null;
            string objPath = string.Empty;
            string mtlPath = string.Empty;

            for (int i = 0; i < directoryFiles.Length; ++i)
            {
                currentFile = directoryFiles[i];
                if (currentFile.Name.EndsWith(MODEL_FILE_ENDING))
                {
                    objPath = currentFile.FullName;
                    objFile = currentFile;
                    Debug.Log("Found Object Text: " + currentFile.FullName + "File nr nr in directory: " + i);
                }
                else if (currentFile.Name.EndsWith(MTL_FILE_ENDING))
                {
                    mtlPath = currentFile.FullName;
                    Debug.Log("Found Mtl Text: " + currentFile.FullName + "File nr in directory: " + i);
                }
            }
            Debug.Log("Begin Loading mesh for: " + currentFile.DirectoryName + "  :  FRAME: " + Time.frameCount);
            if (!String.IsNullOrEmpty(mtlPath))
            {
                // only objcreator created objects have mtl textures, Therefor the transparant shader is applied as well with these.
                Debug.Log("Loading meshes from: " + objPath);
                Debug.Log("Loading materials from: " + mtlPath);

                GameObject[] newGameObject = ObjReader.use.ConvertFile(objPath, true, StandardMaterial, TransparanetMaterial);
                Debug.Log("Loaded objects for dir nr: " + folderIndex);

                for (int i = 0; i < newGameObject.Length; i++)
                {
                    // The shader needs to be reapplied
                    Shader standardShader = Shader.Find("Standard");
                    if (standardShader == null)
                    {
                        throw new Exception("Cannot find Standard shader!");
                    }

                    Renderer[] renderers = newGameObject[i].GetComponentsInChildren<Renderer>();
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        Material[] loadedMaterials = renderers[j].materials;
                        for (int k = 0; k < loadedMaterials.Length; k++)
                        {
                            loadedMaterials[k].shader = standardShader;
                        }
                    }

                    CustomObjectHolder customHolder = new CustomObjectHolder(newGameObject[i], objFile.Directory.Name);
                    customObjects.Add(customHolder);
                    // The holder goes into the returned array either way; only a new name is added
                    // to the shared list, and a duplicate is repointed to the loaded object.
                    if (!IsAlreadyCustomObjectLoaded(customHolder))
                    {
                        mCustomObjectsLoaded.Add(customHolder);
                    }

                }

                // Only folders with a .mtl are copied, and only after their objects have loaded.
                CopyDownloadedObjsToLocalModelFolder(dirInfo[folderIndex]);
            }
            else
            {
                // If model is made outside of game, we need to give all faces a material. (mtl not existent)
                GameObject[] newGameObject = ObjReader.use.ConvertFile(objPath, false);

                for (int i = 0; i < newGameObject.Length; i++)
                {
                    Transform currObj = newGameObject[i].transform;
                    // The shader needs to be reapplied
                    Shader standardShader = Shader.Find("Standard");
                    if (standardShader == null)
                    {
                        throw new Exception("Cannot find Standard shader!");
                    }
                    foreach (Renderer currRenderer in currObj.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material currMaterial in currRenderer.materials)
                        {
                            currMaterial.shader = standardShader;
                        }
                    }

                    CustomObjectHolder customHolder = new CustomObjectHolder(newGameObject[i], objFile.Directory.Name);
                    customObjects.Add(customHolder);
                    if (!IsAlreadyCustomObjectLoaded(customHolder))
                    {
                        mCustomObjectsLoaded.Add(customHolder);
                    }
                }
            }
        }
        float elapsedTime = Time.realtimeSinceStartup - timeStamp;
        Debug.Log("Loading Custom models from map : " + modelFolder.FullName + "  ::complete: Took: " + elapsedTime + " Seconds for: " + customObjects.Count + " Objects");

        return customObjects.ToArray();
    }

    /// <summary>
    /// Prevents loading of custom object is allready loaded.
    /// Destroys the new object, points its holder at the loaded one and returns true.
    /// </summary>
    /// <param name="customObj"></param>
    /// <returns></returns>
    private bool IsAlreadyCustomObjectLoaded(CustomObjectHolder customObj)
    {
        if (mCustomObjectsLoaded == null)
        {
            return false;
        }
        foreach (var loadedCustomObj in mCustomObjectsLoaded)
        {
            // Names are compared with exact, case-sensitive equality, and the first match ends the
            // search.
            if (loadedCustomObj.P_ObjectName.Equals(customObj.P_ObjectName))
            {
                // The duplicate's new GameObject is destroyed; its holder, already in the caller's
                // returned array, keeps the loaded object instead.
                Destroy(customObj.P_Object);
                customObj.P_Object = loadedCustomObj.P_Object;
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// The target is the custom models folder plus the source folder's name, e.g. a map folder
    /// "Rock" goes to a "Rock" folder there; the copying itself is left to InputOutput.CopyAll.
    /// </summary>
    private void CopyDownloadedObjsToLocalModelFolder(DirectoryInfo downloadedModelsDirectory)
    {
        DirectoryInfo destinationDirectory = new DirectoryInfo(info.CUSTOM_MODELS_PATH + "/" + downloadedModelsDirectory.Name);

        Debug.Log("Copying Downloaded custom models from: " + downloadedModelsDirectory.FullName + " To destination directory: " + destinationDirectory.FullName);

        if (!destinationDirectory.Exists)
        {
            destinationDirectory.Create();
        }

        InputOutput.CopyAll(downloadedModelsDirectory, destinationDirectory);
    }

    /// <summary>
    /// Gets a loaded obj by filename
    /// </summary>
    /// <param name="objToSpawn"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public GameObject GetObjectByName(string objToSpawn)
    {
        // Linear scan where the lowercased request must equal a stored P_ObjectName exactly, so
        // "Rock" finds a holder named "rock" but not one named "Rock"; throws rather than
        // returning null when nothing matches.
        for (int i = 0; i < mCustomObjectsLoaded.Count; i++)
        {
            CustomObjectHolder currObj = mCustomObjectsLoaded[i];
            if (objToSpawn.ToLower().Equals(currObj.P_ObjectName))
            {
                return currObj.P_Object;
            }
        }
        throw new Exception("Gameobject not found: " + objToSpawn);
    }
}
