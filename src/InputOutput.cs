using System.IO;

/// <summary>
/// File helpers.
/// </summary>
public static class InputOutput
{
    /// <summary>
    /// Copies the files and the subfolders of source into target.
    /// </summary>
    public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
    {
        target.Create();
        foreach (FileInfo file in source.GetFiles())
        {
            file.CopyTo(Path.Combine(target.FullName, file.Name), true);
        }
        foreach (DirectoryInfo folder in source.GetDirectories())
        {
            CopyAll(folder, target.CreateSubdirectory(folder.Name));
        }
    }
}
