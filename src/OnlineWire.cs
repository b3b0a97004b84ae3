/*
 * Turns an OnlinePacket into compact JSON. Input, snapshot, crew, ping and retire packets are
 * copied into small classes holding only their own fields, and any other type serializes the whole
 * packet. Because type is declared first, JsonUtility writes it first, producing the
 * {"type":"input" style prefixes that OnlineTransport matches.
 */
using System;
using UnityEngine;

namespace FentaTra {
public static class OnlineWire {
    [Serializable] sealed class Input {
        public string type = "input";
        public string race;
        public int seq;
        public float throttle, brake, turn;
        /// <summary>
        /// Both flags are true in every serialized input.
        /// </summary>
        public bool analogInput = true, analogBrake = true;
    }
    [Serializable] sealed class Snapshot {
        public string type = "snapshot";
        public string race;
        public int seq;
        public double time;
        public OnlineCarState[] cars;
        public OnlineWeatherState weather;
    }
    [Serializable] sealed class Crew {
        public string type = "crew";
        public string race;
        public double time;
        public OnlineCrewState[] crew;
        public int crewStrikes;
    }
    [Serializable] sealed class Ping {
        public string type = "ping";
        public double echo;
    }
    [Serializable] sealed class Retire {
        public string type = "retire";
        public string race;
    }
    public static string Serialize(OnlinePacket p) {
        if (p.type == "input") {
            // Throttle and brake come from InputThrottle and InputBrake, while turn is copied
            // directly.
            return JsonUtility.ToJson(new Input {
                race = p.race, seq = p.seq, throttle = p.InputThrottle, brake = p.InputBrake, turn = p.turn
            });
        }
        if (p.type == "snapshot") {
            return JsonUtility.ToJson(new Snapshot {
                race = p.race, seq = p.seq, time = p.time, cars = p.cars, weather = p.weather
            });
        }
        if (p.type == "crew") {
            return JsonUtility.ToJson(new Crew { race = p.race, time = p.time, crew = p.crew, crewStrikes = p.crewStrikes });
        }
        if (p.type == "ping") return JsonUtility.ToJson(new Ping { echo = p.echo });
        if (p.type == "retire") return JsonUtility.ToJson(new Retire { race = p.race });
        // The fallback keeps every packet field.
        return JsonUtility.ToJson(p);
    }
}
}
