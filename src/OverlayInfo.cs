/*
 * Names an overlay type and version, and compares instances by both.
 */
namespace ObtaDor
{
  public class OverlayInfo
  {
    public OverlayInfo()
    {}

    public OverlayInfo(string identifier, double version = 0.0)
    {
      Identifier = identifier;
      Version = version;
    }

    public double Version { get; set; }
    public string Identifier { get; set; }

    public bool HasSameIdentifier(OverlayInfo oInfo)
    {
      if (oInfo == null)
        return false;

      // Two null identifiers count as the same, while one null and one set do not.
      return Identifier != null && oInfo.Identifier != null ? Identifier.Equals(oInfo.Identifier) : Identifier == oInfo.Identifier;
    }

    public bool IsNewerThan(OverlayInfo oInfo)
    {
      // Example: the same identifier with versions 1.1 and 1.0 gives true, while different
      // identifiers give false whatever the versions.
      return HasSameIdentifier(oInfo) && Version > oInfo.Version;
    }

    public override bool Equals(object obj)
    {
      if (obj != null && obj is OverlayInfo)
      {
        OverlayInfo objInfo = (OverlayInfo)obj;
        return objInfo.Version == Version && HasSameIdentifier(objInfo);
      }
      return false;
    }

    public override int GetHashCode()
    {
      return (Identifier + Version.ToString()).GetHashCode();
    }
  }
}
