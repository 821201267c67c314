/*
 * Plain serializable classes whose public fields mirror the master server's JSON answers, so a
 * deserializer that matches fields by name can fill them; the server list is nested under data.
 */
using System;

/// <summary>
/// Master server answers read by MainMenuManager (connect, login, register)
/// </summary>
[Serializable]
public class AvailableServersResponse
{
    public bool success;
    public string message;
    public AvailableServersData data;
}

[Serializable]
public class AvailableServersData
{
    public GameServerInfo[] availableServers;
}

[Serializable]
public class LoginResponse
{
    public bool success;
    public string message;
    public string token;
    public LoginPlayer player;
}

[Serializable]
public class LoginPlayer
{
    public long id;
    public string username;
    public int level;
}

[Serializable]
public class RegisterResponse
{
    public bool success;
    public string message;
}
