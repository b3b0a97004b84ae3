// Stands in for the game server's storage: accounts, sessions, races, laps, five-lap totals and ghosts, in memory.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GameServer {
public sealed class Store {
 internal static readonly string[] Tracks = { "soltero", "silverstone", "monaco", "monza", "spa", "interlagos" };
 internal readonly object Gate = new();
 internal readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
 internal readonly Dictionary<string, Account> Sessions = new();
 internal readonly Dictionary<string, Race> Races = new();

 /// <summary>Billing is not part of the stand-in: only a test hosting the server in-process makes an account a member.</summary>
 public void GrantMembership(string id) { lock (Gate) Accounts[id].Member = true; }

 internal string Open(Account account) {
  string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
  Sessions[token] = account;
  return token;
 }
 internal static byte[] Hash(byte[] salt, string password) {
  byte[] text = Encoding.UTF8.GetBytes(password), all = new byte[salt.Length + text.Length];
  salt.CopyTo(all, 0); text.CopyTo(all, salt.Length);
  return SHA256.HashData(all);
 }
}

internal sealed class Account {
 public string Id, Team = "", Controls = "";
 public int Skin;
 public bool Member;
 public byte[] Salt, PasswordHash;
 public readonly Dictionary<string, GhostLap> Ghosts = new();
 public readonly List<ScoreRow> Singles = new();
}

internal sealed class Race {
 public string Id, Mode, Track, Team, State = "running";
 public int Laps;
 public Account Owner;
 public readonly Dictionary<int, LapRequest> LapTimes = new();
 public FinishRequest Finish;
 public string FinishedAt;
}

// Wire types: the game's [Serializable] types, field for field (Account.cs, GhostCloud.cs, GhostLap.cs).
public sealed class AuthRequest { public string id, password; public bool native; }
public sealed class ProfileRequest { public string team; public int skin; }
public sealed class ControlRequest { public string controls; }
public sealed class RaceRequest { public string race_id, mode, track = "soltero"; public int laps; }
public sealed class LapRequest { public string race_id; public int lap; public double seconds, elapsed; public bool valid; public int checkpoints = 40; }
public sealed class FinishRequest { public string race_id; public int rank; public double seconds; public bool normal = true; }
public sealed class GhostUpload { public string track; public GhostLap ghost; }
public sealed class GhostLap {
 public int version = 2, team;
 public string track, owner;
 public float duration;
 public double recordSeconds;
 public string liveryName, bodyColor, accentColor;
 public GhostPose[] poses;
}
public sealed class GhostPose { public float t, yaw; public Vector3 position; }
public sealed class Vector3 { public float x, y, z; }
public sealed class ScoreRow { public string team, track; public int laps, lap; public double seconds; public string date; public int rank; }
}
