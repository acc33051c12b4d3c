using System;

/// <summary>
/// One city of the platform. Key is the stable local id that folders and files are named by.
/// </summary>
public sealed class CityDefinition
{
    public string Key;
    public string Name;
    public string ServerId;
    public string Origin;
    /// <summary>
    /// The window lists cities straight in a ListBox, which shows ToString.
    /// </summary>
    public override string ToString() { return Name; }
}

public static class CityDirectory
{
    /// <summary>
    /// Every city lives on one platform; UMP_PLATFORM_ORIGIN points runs at another server.
    /// </summary>
    public static readonly string Origin = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("UMP_PLATFORM_ORIGIN"))
        ? "https://203.0.113.10" : Environment.GetEnvironmentVariable("UMP_PLATFORM_ORIGIN");
    // The server id is 32 hex characters, long enough for the 24 that diagnostics folders take.
    public static readonly CityDefinition TurboCity = new CityDefinition { Key = "745214d08c9d4807a45527e7841cac5f", Name = "Turbo City", ServerId = "745214d08c9d4807a45527e7841cac5f", Origin = Origin };
    public static readonly CityDefinition ValreTor = new CityDefinition { Key = "9b3e57a1d2c84f60b7e15a28c46d0f93", Name = "ValreTor", ServerId = "9b3e57a1d2c84f60b7e15a28c46d0f93", Origin = Origin };
    public static readonly CityDefinition[] All = { TurboCity, ValreTor };
}
