/*
 * Maps project types to extension prefixes and uses that table to find project files, validate
 * extensions and derive each project's real-time database file name. A directory yields every file
 * whose full path matches the built regex, while a single file must carry an exact project
 * extension. All lookups go through the static prefix table filled by the static constructor.
 */
namespace LorlaRex {

  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Linq;

  public static class SOLTATROProjectPath {

    static Dictionary<string, string> projectPrefixes = new Dictionary<string, string>();

    static SOLTATROProjectPath() {
      InitProjectPrefixes();
    }

    /// <summary>
    /// A null type accepts every known prefix, and an unknown type makes BuildSearchPattern throw.
    /// Regex matching is case-sensitive.
    /// </summary>
    public static List<string> GetProjectFilenames(string path, string type = null) {
      if (Directory.Exists(path)) {
        var searchPattern = BuildSearchPattern(type);
        return System.IO.Directory.GetFiles(path)
          .Where(file => System.Text.RegularExpressions.Regex.IsMatch(file, searchPattern))
          .ToList<string>();
      } else if (File.Exists(path)) {
        if (!ValidProjectFileExtension(path)) {
          throw new SOLTATROException("Invalid project file extension " + Path.GetExtension(path));
        }
        return new List<string> { path };
      } else {
        throw new SOLTATROException(String.Format("Path not found \"{0}\"", path));
      }
    }

    /// <summary>
    /// Example: C:\p\Plant.hmiprj gives prefix hmi and C:\p\Plant.hmirealtimedb.
    /// </summary>
    public static string GetProjectRealTimeDBFilename(string path) {
      return Path.Combine(System.IO.Path.GetDirectoryName(path),
        System.IO.Path.GetFileNameWithoutExtension(path) + "." + GetProjectPrefix(path) + "realtimedb");
    }

    private static string BuildSearchPattern(string projectType) 
    {
      if (projectType != null) 
      {
        if (!projectPrefixes.ContainsKey(projectType)) {
          throw new SOLTATROException("Invalid project type " + projectType);
        }
        // Example: a type mapped to hmi gives ^.+\.hmiprj$.
        return "^.+\\." + projectPrefixes[projectType] + "prj$";
      } 
      else 
      {
        // Builds one alternation with an entry per prefix, e.g. ^.+\.(hmiprj|cvshmiprj)$.
        var pattern = "^.+\\.(";
        foreach (KeyValuePair<string, string> pair in projectPrefixes) 
        {
          pattern += pair.Value + "prj|";
        }
      
        pattern = pattern.TrimEnd('|');
        pattern += ")$";
      
        return pattern;
      }
    }

    private static bool ValidProjectFileExtension(string path) 
    {
      var extension = Path.GetExtension(path).TrimStart('.');
      foreach (KeyValuePair<string, string> pair in projectPrefixes)
      {
        if (extension == pair.Value + "prj") 
        {
          return true;
        }
      }

      return false;
    }

    private static string GetProjectPrefix(string path) 
    {
      var extension = Path.GetExtension(path).TrimStart('.');
      
      foreach (KeyValuePair<string, string> pair in projectPrefixes)
      {
        // This is a prefix test, not equality, so any extension starting with a known prefix
        // passes, and the first match in table order wins.
        if (extension.StartsWith(pair.Value))
        {
          return pair.Value;
        }
      }

      throw new SOLTATROException(String.Format("Invalid project file \"{0}\"", path));
    }

    private static void InitProjectPrefixes()
    {
      projectPrefixes["PremiumHMI"]    = "hmi";
      projectPrefixes["CombivisHMI"]   = "cvshmi";
    }
  }
}
