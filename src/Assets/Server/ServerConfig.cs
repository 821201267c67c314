/*
 * Serializable containers for master-server, network, game and performance settings; the nullable
 * numbers in the network and game sections let an absent value be told apart from zero.
 */
using System;
using UnityEngine;

/// <summary>
/// Server configuration data
/// </summary>
[Serializable]
public class ServerConfig
{
    public MasterServerConfig masterServer;
    public NetworkConfig network;
    public GameConfig game;
    public PerformanceConfig performance;
}

[Serializable]
public class MasterServerConfig
{
    public string defaultUrl;
    public bool enabled;
}

[Serializable]
public class NetworkConfig
{
    public int? tickRate;
    public int? maxConnections;
    public int? port;
    public bool? allowInsecureConnections;
}

[Serializable]
public class GameConfig
{
    public int? maxPlayers;
    public string gameMode;
    public string mapName;
}
