using System.IO;

/// <summary>
/// One remembered login per city, in a file named by the city's Key, so a city never sees
/// another city's login.
/// </summary>
public static class CityCredentials
{
    static string PathOf(CityDefinition city) { return PackageInstaller.SafePath(PackageInstaller.Data, "login-" + city.Key + ".dat"); }
    public static RememberedLogin Load(CityDefinition city) { return RememberedLogin.Load(PathOf(city)); }
    public static void Save(CityDefinition city, string username, string password) { RememberedLogin.Save(PathOf(city), username, password); }
    public static void Forget(CityDefinition city) { RememberedLogin.Forget(PathOf(city)); }
    /// <summary>
    /// The single-city launcher kept one login in login.dat; it becomes Turbo City's unless that
    /// city already has its own, and the old file goes so the move happens once.
    /// </summary>
    public static void ImportTurboCity()
    {
        string old = PackageInstaller.SafePath(PackageInstaller.Data, "login.dat");
        if (!File.Exists(old)) return;
        RememberedLogin login = RememberedLogin.Load(old);
        if (login != null && Load(CityDirectory.TurboCity) == null) Save(CityDirectory.TurboCity, login.Username, login.Password);
        RememberedLogin.Forget(old);
    }
}
