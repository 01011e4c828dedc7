/*
 * Describes a project entry; equality and hash use Title and Path only, ignoring IsActive.
 */
namespace LorlaRex {

  public class SOLTATROProjectInfo {
    internal SOLTATROProjectInfo(string title, string path, bool isActive) {
      Title = title;
      // Trailing slashes and backslashes are trimmed, so C:\p\ and C:\p compare equal.
      Path = path.TrimEnd('/', '\\');
      IsActive = isActive;
    }

    public string Title { get; private set; }
    public string Path { get; private set; }
    public bool IsActive { get; private set; }

    public override int GetHashCode() {
      return Title.GetHashCode() ^ Path.GetHashCode();
    }

    public override bool Equals(object obj) {
      SOLTATROProjectInfo other = obj as SOLTATROProjectInfo;
      if (other == null) return false;
      else return Title == other.Title && Path == other.Path;
    }
  }
}
