// Stand-in for KSP's flight scene (Assembly-CSharp): vessels that move as rigid bodies over a
// spherical CelestialBody with terrain, ocean, biomes and an exponential atmosphere; FlightGlobals,
// the camera, time warp, crew, screen messages and input locks.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;

/// <summary>
/// Imitates the flight scene: vessels move as single rigid bodies over a spherical body with
/// terrain, ocean and an exponential atmosphere, stepped by the host's physics tick. Crew, camera,
/// time warp, screen messages and input locks are kept as plain data that other code reads and
/// sets.
/// </summary>
public enum VesselType { Debris, Probe, Ship, Plane, Base, EVA }
public enum FlightEvents { CREWKILLED }
public enum ScreenMessageStyle { UPPER_CENTER, UPPER_LEFT }

[Flags]
public enum ControlTypes : ulong { None = 0 }

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : new Vector3d(); } }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

public class PQS { }

/// <summary>A sphere with north along +Y. Terrain height and biome name are functions of latitude and
/// longitude that the host gives; pqsController is non-null when there is terrain.</summary>
public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000, gravParameter = 3.5316e12, rotationPeriod = 21549.425, atmosphereDepth = 70000;
    public bool atmosphere = true, atmosphereContainsOxygen = true, ocean = true, rotates = true;
    public PQS pqsController;
    public Func<double, double, double> terrain;
    public Func<double, double, string> biome;

    public Vector3d position => transform.position;

    public double GetLatitude(Vector3d pos)
    {
        Vector3d d = pos - position;
        return Math.Asin(Math.Max(-1, Math.Min(1, d.y / d.magnitude))) * 180 / Math.PI;
    }

    public double GetLongitude(Vector3d pos)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.z, d.x) * 180 / Math.PI;
    }

    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        return position + new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo)) * r;
    }

    /// <summary>Terrain height above sea level; negative on the sea floor.</summary>
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false) =>
        terrain != null ? terrain(latitude, longitude) : 0;

    /// <summary>Velocity of the rotating surface frame at a world position.</summary>
    public Vector3d getRFrmVel(Vector3d worldPos)
    {
        if (!rotates || rotationPeriod <= 0) return new Vector3d();
        Vector3 omega = Vector3.up * (float)(2 * Math.PI / rotationPeriod);
        return Vector3.Cross(omega, worldPos - position);
    }

    internal double PressureAt(double alt) =>
        atmosphere && alt < atmosphereDepth ? 101.325 * Math.Exp(-Math.Max(0, alt) / (atmosphereDepth / 12.5)) : 0;
    internal double TemperatureAt(double alt) => Math.Max(200, 288.15 - 0.0065 * Math.Max(0, alt));
    internal double DensityAt(double alt) => FlightGlobals.getAtmDensity(PressureAt(alt), TemperatureAt(alt), this);
}

/// <summary>Its parts move as one rigid body; each fixed step integrates forces and gravity and
/// derives what the mod reads (altitude, position, velocities, density, landed state).</summary>
public class Vessel : MonoBehaviour
{
    public enum State { INACTIVE, ACTIVE, DEAD }

    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public readonly List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public State state = State.ACTIVE;
    public bool loaded = true, packed, HoldPhysics, Landed, Splashed, isEVA;
    public double altitude, latitude, longitude, terrainAltitude, srfSpeed, verticalSpeed, atmDensity;
    public Vector3d srf_velocity, CoMD, upAxis;
    /// <summary>Surface-frame velocity and angular velocity of the rigid vessel.</summary>
    public Vector3 velocity, angularVelocity;

    static Vessel() { Host.Physics += dt => { foreach (Vessel v in FlightGlobals.Vessels.ToArray()) if (v != null && v.loaded && !v.packed) v.Integrate(dt); }; }

    /// <summary>
    /// Unlike KSP, whose centre of mass is weighted by part masses, this stub's CoM and CoMD are
    /// simply the vessel transform's position.
    /// </summary>
    public Vector3 CoM => CoMD;
    public Vector3d obt_velocity => srf_velocity + mainBody.getRFrmVel(CoMD);
    public bool LandedOrSplashed => Landed || Splashed;
    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;

    /// <summary>Places a new vessel with its root part at a surface position, upright, facing north.</summary>
    public static Vessel Spawn(string name, CelestialBody body, double lat, double lon, double alt, string rootPartName)
    {
        Vessel v = Make(name, body, body.GetWorldSurfacePosition(lat, lon, alt), Quaternion.identity);
        Vector3 up = v.transform.position - (Vector3)body.position;
        Vector3 north = Vector3.ProjectOnPlane(Vector3.up, up);
        v.transform.rotation = Quaternion.LookRotation(north.sqrMagnitude > 1e-6f ? north : Vector3.forward, up);
        v.AddPart(rootPartName, null, Vector3.zero);
        double ground = v.Ground(body.GetLatitude(v.transform.position), body.GetLongitude(v.transform.position), out bool water);
        if (alt <= ground + 0.01) { v.Landed = !water; v.Splashed = water; }
        v.UpdateDerived();
        return v;
    }

    static Vessel Make(string name, CelestialBody body, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        Vessel v = go.AddComponent<Vessel>();
        v.vesselName = name;
        v.mainBody = body;
        FlightGlobals.Vessels.Add(v);
        return v;
    }

    /// <summary>Adds a part from the loaded parts, attached to parent at a position in vessel space.</summary>
    public Part AddPart(string partName, Part parent, Vector3 localPosition)
    {
        AvailablePart ap = PartLoader.getPartInfoByName(partName) ?? throw new ArgumentException("no part " + partName);
        Part p = PartLoader.Instantiate(ap);
        p.transform.SetParent(transform, false);
        p.transform.localPosition = localPosition;
        p.vessel = this;
        p.parent = parent;
        parent?.children.Add(p);
        if (rootPart == null) rootPart = p;
        parts.Add(p);
        p.rb = p.gameObject.AddComponent<Rigidbody>();
        p.rb.mass = Math.Max(p.mass, 0.001f);
        return p;
    }

    internal void Split(Part newRoot)
    {
        Vessel v = Make(newRoot.partInfo.title, mainBody, newRoot.transform.position, transform.rotation);
        v.velocity = velocity;
        v.angularVelocity = angularVelocity;
        v.vesselType = VesselType.Debris;
        var stack = new Stack<Part>();
        stack.Push(newRoot);
        while (stack.Count > 0)
        {
            Part p = stack.Pop();
            parts.Remove(p);
            p.transform.SetParent(v.transform, true);
            p.vessel = v;
            v.parts.Add(p);
            foreach (Part c in p.children) stack.Push(c);
        }
        v.rootPart = newRoot;
        v.UpdateDerived();
    }

    internal void RemovePart(Part p)
    {
        parts.Remove(p);
        if (rootPart == p) rootPart = parts.Count > 0 ? parts[0] : null;
        // A vessel whose last part is gone dies at once and leaves the vessel lists.
        if (parts.Count == 0) { state = State.DEAD; FlightGlobals.Vessels.Remove(this); Destroy(gameObject); }
    }

    double Ground(double lat, double lon, out bool water)
    {
        double h = mainBody.TerrainAltitude(lat, lon);
        water = mainBody.ocean && h < 0;
        return water ? 0 : h;
    }

    void Integrate(float dt)
    {
        float m = 0f;
        Vector3 acc = Vector3.zero, ang = Vector3.zero;
        foreach (Part p in parts)
        {
            if (p.rb == null) continue;
            m += p.rb.mass;
            acc += p.rb.acceleration * p.rb.mass;
            ang += p.rb.angularAcceleration * p.rb.mass;
            p.rb.acceleration = p.rb.angularAcceleration = Vector3.zero;
        }
        if (m > 0f) { acc /= m; ang /= m; }
        if (HoldPhysics) return;
        Vector3 up = ((Vector3)(transform.position - (Vector3)mainBody.position)).normalized;
        double r = (CoMD - mainBody.position).magnitude;
        float g = (float)(mainBody.gravParameter / (r * r));
        if (LandedOrSplashed)
        {
            if (Vector3.Dot(acc, up) <= g) { velocity = Vector3.zero; angularVelocity = Vector3.zero; Sync(); return; }
            Landed = Splashed = false;
        }
        velocity += (acc - up * g) * dt;
        angularVelocity += ang * dt;
        transform.position += velocity * dt;
        float w = angularVelocity.magnitude;
        if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        double lat = mainBody.GetLatitude(transform.position), lon = mainBody.GetLongitude(transform.position);
        double ground = Ground(lat, lon, out bool water);
        if (mainBody.GetAltitude(transform.position) <= ground && Vector3.Dot(velocity, up) <= 0f)
        {
            Vector3 impact = velocity;
            transform.position = mainBody.GetWorldSurfacePosition(lat, lon, ground);
            velocity = angularVelocity = Vector3.zero;
            Landed = !water;
            Splashed = water;
            Sync();
            // Touchdown: every part gets a collision with the ground at the impact speed.
            foreach (Part p in parts.ToArray()) Host.Collide(p.gameObject, new Collision(null, -impact));
            return;
        }
        Sync();
    }

    void Sync()
    {
        foreach (Part p in parts) if (p.rb != null) { p.rb.velocity = velocity; p.rb.angularVelocity = angularVelocity; }
        UpdateDerived();
    }

    internal void UpdateDerived()
    {
        Vector3d pos = transform.position;
        CoMD = pos;
        latitude = mainBody.GetLatitude(pos);
        longitude = mainBody.GetLongitude(pos);
        altitude = mainBody.GetAltitude(pos);
        terrainAltitude = mainBody.TerrainAltitude(latitude, longitude);
        upAxis = (pos - mainBody.position).normalized;
        srf_velocity = velocity;
        srfSpeed = velocity.magnitude;
        verticalSpeed = Vector3.Dot(velocity, upAxis);
        atmDensity = mainBody.DensityAt(altitude);
    }

    void OnDestroy() { FlightGlobals.Vessels.Remove(this); }

    public int GetCrewCount()
    {
        int n = 0;
        foreach (Part p in parts) n += p.protoModuleCrew.Count;
        return n;
    }

    public List<ProtoCrewMember> GetVesselCrew()
    {
        var crew = new List<ProtoCrewMember>();
        foreach (Part p in parts) crew.AddRange(p.protoModuleCrew);
        return crew;
    }

    public void CrewListSetDirty() { }
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded => Vessels.FindAll(v => v != null && v.loaded);
    public static Vessel ActiveVessel { get; private set; }
    public static CelestialBody currentMainBody { get; set; }

    public static void SetActiveVessel(Vessel v) { ActiveVessel = v; }

    public static double getStaticPressure(Vector3d position) =>
        currentMainBody != null ? currentMainBody.PressureAt(currentMainBody.GetAltitude(position)) : 0;

    public static double getExternalTemperature(Vector3d worldPosition, CelestialBody body)
    {
        body = body ?? currentMainBody;
        return body.TemperatureAt(body.GetAltitude(worldPosition));
    }

    /// <summary>Ideal gas: kPa and K to kg/m³.</summary>
    public static double getAtmDensity(double pressure, double temperature, CelestialBody body = null) =>
        temperature > 0 ? pressure * 1000 / (287.058 * temperature) : 0;
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static float CurrentRate { get; set; } = 1f;
    public static Modes WarpMode { get; set; } = Modes.HIGH;
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) => body.biome?.Invoke(lat, lon) ?? "";
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public RosterStatus rosterStatus { get; private set; } = RosterStatus.Assigned;
    public ProtoCrewMember(string name) { this.name = name; }
    public string displayName => name;
    public void Die() { rosterStatus = RosterStatus.Dead; }
}

public class EventReport
{
    public FlightEvents type;
    public Part origin;
    public string sender, other, msg;
    public EventReport(FlightEvents type, Part eventCreator, string name = "an unidentified object", string other = "an unidentified object",
        int stageNumber = 0, string customMsg = "", float lostMass = 0)
    {
        this.type = type;
        origin = eventCreator;
        sender = name;
        this.other = other;
        msg = customMsg;
    }
}

public class ScreenMessage
{
    public string message;
}

public static class ScreenMessages
{
    /// <summary>Every message posted so far.</summary>
    public static readonly List<string> Posted = new List<string>();
    /// <summary>
    /// Nothing is drawn on screen here, unlike KSP; duration and style are ignored, and the text is
    /// only recorded in Posted and optionally echoed to the console.
    /// </summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Posted.Add(message);
        if (Host.Echo) Console.WriteLine("MSG " + message);
        return new ScreenMessage { message = message };
    }
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID) => lockStack[lockID] = controlTypes;
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

namespace KSP.Localization
{
    /// <summary>
    /// Empty in this stub, so calls such as Localizer.Format that KSP offers do not exist here.
    /// </summary>
    public static class Localizer { }
}
