using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

public sealed class LauncherRelease
{
    public int schema;
    public int version;
    public long bytes;
    public string sha256;
    public string url;
    public string signature;
}
public sealed class LauncherUpdateState
{
    public string oldHash;
    public int oldVersion;
}
