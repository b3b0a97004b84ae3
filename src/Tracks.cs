/*
 * Defines the fixed track list and the active track, and a MonoBehaviour that fetches members'
 * best lap times per track from the account API and turns them into label strings.
 * TrackRecordsClient polls only while the game is in the menu. It fetches at once on entering the
 * menu or regaining focus, 30 s after a failed attempt, 300 s after a success, and retries after
 * 10 s when offline. A reply is used only if it parses, reports ok and has exactly one valid row
 * for every catalogue track. Under ControlReview.Enabled it shows local PlayerPrefs bests and
 * never fetches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace FentaTra {
public sealed class TrackDefinition {
    public readonly string Id, Country, Title;
    /// <summary>
    /// DisplayName is the one field that can change after construction; Name reads it.
    /// </summary>
    public string DisplayName;
    public readonly float Length, HalfWidth, Barrier;
    public string Name { get { return DisplayName; } }
    /// <summary>
    /// Length relative to soltero's 5807 m, so soltero is 1 and monaco 3337/5807 ≈ 0.575.
    /// </summary>
    public float Ratio { get { return Length / 5807f; } }
    /// <summary>
    /// Unlisted ids, soltero included, use 1.
    /// </summary>
    public float PaceRatio { get { return Id == "monaco" ? .80150604f : Id == "silverstone" ? .95747817f : Id == "monza" ? 1.15f : Id == "spa" ? 1.4f : Id == "interlagos" ? 1.05f : 1f; } }
    public bool Expansion { get { return Id == "monza" || Id == "spa" || Id == "interlagos"; } }
    /// <summary>
    /// Monaco counts as compact through Street, so three of the six tracks use the compact pit.
    /// </summary>
    public bool CompactPit { get { return Street || Id == "spa" || Id == "interlagos"; } }
    public bool Street { get { return Id == "monaco"; } }
    public TrackDefinition(string id, string name, string country, string title, float length, float halfWidth, float barrier) {
        Id = id; DisplayName = name; Country = country; Title = title; Length = length; HalfWidth = halfWidth; Barrier = barrier;
    }
}
public static class TrackCatalog {
    public static readonly TrackDefinition[] All = new TrackDefinition[] {
        new TrackDefinition("soltero","铃鹿","JAPAN","SOLTERO CIRCUIT",5807,6.5f,20), new TrackDefinition("silverstone","银石","GREAT BRITAIN","SILVERSTONE",5891,7.5f,22),
        new TrackDefinition("monaco","摩纳哥","MONACO","CIRCUIT DE MONACO",3337,5.5f,8.8f), new TrackDefinition("monza","蒙扎","ITALY","AUTODROMO NAZIONALE MONZA",5793,6.25f,20),
        new TrackDefinition("spa","斯帕","BELGIUM","SPA-FRANCORCHAMPS",7004,6f,20), new TrackDefinition("interlagos","因特拉戈斯","BRAZIL","INTERLAGOS",4309,6.75f,20) };
    /// <summary>
    /// Until Activate is called, the active track is the first entry.
    /// </summary>
    public static TrackDefinition Active { get; private set; } = All[0];
    /// <summary>
    /// Unknown ids fall back to the first entry (soltero) instead of null; IndexOf falls back to 0
    /// the same way.
    /// </summary>
    public static TrackDefinition Get(string id) { return Array.Find(All, t => t.Id == id) ?? All[0]; }
    public static int IndexOf(string id) { int i = Array.FindIndex(All, t => t.Id == id); return i >= 0 ? i : 0; }
    public static void Activate(string id) { Active = Get(id); }
    public static string Label(string id) { return Get(id).Name; }
}

public sealed class TrackRecordsClient : MonoBehaviour {
    [Serializable] public sealed class Row { public string track; public double seconds; }
    [Serializable] sealed class Reply { public bool ok; public Row[] records; }
    public RacingGame game;
    /// <summary>
    /// Label slots follow the order of TrackCatalog.All and stay null until the first fetch
    /// succeeds or fails.
    /// </summary>
    readonly string[] labels = new string[TrackCatalog.All.Length];
    bool busy, loaded;
    float next;
    RaceState previous;

    public string Label(string track) {
        if(ControlReview.Enabled) {
            float best = PlayerPrefs.GetFloat("SixCircuit.Best." + track, 0);
            return best > 0 ? "本地最佳  " + RaceHUD.TimeText(best) : "本地最佳  ·  暂无记录";
        }
        for(int i = 0; i < TrackCatalog.All.Length; i++) if(TrackCatalog.All[i].Id == track) return labels[i];
        return "会员最佳  ·  暂无记录";
    }
    void OnApplicationFocus(bool focus) {
        if(focus) next = 0;
    }
    void Update() {
        if(game == null || game.accounts == null || ControlReview.Enabled) return;
        // Entering the menu clears the wait so a fetch starts on the next Update.
        if(previous != game.state) { previous = game.state; if(previous == RaceState.Menu) next = 0; }
        if(game.state != RaceState.Menu || busy || Time.unscaledTime < next) return;
        if(Application.internetReachability == NetworkReachability.NotReachable) { next = Time.unscaledTime + 10; return; }
        StartCoroutine(Fetch());
    }
    string Url { get { return game.accounts.ApiUrl + "/track-bests"; } }
    IEnumerator Fetch() {
        busy = true;
        // The 30 s wait is set before sending, so a failed request is retried after 30 s, while
        // busy blocks overlapping requests.
        next = Time.unscaledTime + 30;
        using(UnityWebRequest request = UnityWebRequest.Get(Url)) {
            request.timeout = 5;
            yield return request.SendWebRequest();
            if(request.result == UnityWebRequest.Result.Success && Apply(request.downloadHandler.text)) {
                loaded = true;
                next = Time.unscaledTime + 300;
            } else if(!loaded) for(int i = 0; i < TrackCatalog.All.Length; i++) labels[i] = "会员最佳  ·  暂未连接";
        }
        busy = false;
    }
    public bool Apply(string json) {
        Reply reply;
        try { reply = JsonUtility.FromJson<Reply>(json); } catch { return false; }
        if(reply == null || !reply.ok || reply.records == null) return false;
        double[] seconds = new double[TrackCatalog.All.Length];
        bool[] found = new bool[TrackCatalog.All.Length];
        foreach(Row row in reply.records) {
            // One bad row rejects the whole reply: NaN, infinite, negative, or positive but under
            // 40 s. A value of 0 is allowed and shown as no record.
            if(row == null || double.IsNaN(row.seconds) || double.IsInfinity(row.seconds) || row.seconds < 0 || (row.seconds > 0 && row.seconds < 40)) return false;
            for(int i = 0; i < TrackCatalog.All.Length; i++) if(TrackCatalog.All[i].Id == row.track) {
                // A second row for the same track rejects the reply; rows for ids not in the
                // catalogue are skipped.
                if(found[i]) return false;
                found[i] = true;
                seconds[i] = row.seconds;
            }
        }
        // Labels change only after every track has been found, so a partial reply changes nothing.
        for(int i = 0; i < found.Length; i++) if(!found[i]) return false;
        for(int i = 0; i < TrackCatalog.All.Length; i++) labels[i] = seconds[i] > 0 ? "会员最佳  " + RaceHUD.TimeText(seconds[i]) : "会员最佳  ·  暂无记录";
        return true;
    }
}

}
