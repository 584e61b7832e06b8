/*
 * Mirrors an ordered array of counter options from the host to its players. Tick runs at most four
 * checks a second and registers RPC handlers on each peer. On the host it pushes a fresh snapshot
 * to subscribers when local values change. On a player it asks the host for settings, stepping
 * down through older request versions until a reply arrives. Incoming snapshots are checked and
 * applied as server values, and losing the host or the world clears them again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mivolor {
  internal sealed class CounterSync {
    const string Request = "local.valheim.mivolor.SettingsRequest.v1";
    const string Response = "local.valheim.mivolor.SettingsSnapshot.v1";
    const int LegacyOptionCount = 27;
    const int TrailOptionCount = 28;
    readonly ICounterOption[] options;
    /// <summary>
    /// Each RPC gets its handlers once and is tracked here so Dispose can unregister them.
    /// </summary>
    readonly HashSet<ZRpc> registered = new HashSet<ZRpc>();
    /// <summary>
    /// Every peer that asked for settings; the next two sets only pick the format each peer
    /// receives.
    /// </summary>
    readonly HashSet<ZRpc> subscribers = new HashSet<ZRpc>();
    readonly HashSet<ZRpc> extendedSubscribers = new HashSet<ZRpc>();
    readonly HashSet<ZRpc> colorSubscribers = new HashSet<ZRpc>();
    readonly Action changed;
    ZNet world;
    ZRpc server;
    object[] snapshot;
    double nextCheck, responseDeadline, legacyRequestAt;
    int fallbackVersion;

    public CounterSync(ICounterOption[] options, Action changed) {
      this.options = options;
      this.changed = changed;
    }

    public bool FollowingServer { get; private set; }

    /// <summary>
    /// True on a connected player that is not yet following the host, either before a host
    /// connection exists or for up to two seconds after the first request.
    /// </summary>
    public bool Waiting(double now) {
      return world && !world.IsServer() && !FollowingServer &&
             (server == null || now < responseDeadline);
    }

    public void ObserveWorld(ZNet current) {
      if (ReferenceEquals(world, current)) return;
      Dispose();
      world = current;
    }

    public void ObservePeer(ZNet net, ZNetPeer peer) {
      ObserveWorld(net);
      // HashSet.Add returns false for an RPC already seen, so handlers are registered once per
      // connection.
      if (!registered.Add(peer.m_rpc)) return;
      if (net.IsServer()) {
        peer.m_rpc.Register<int>(Request, ReceiveRequest);
      } else if (peer.m_server) {
        peer.m_rpc.Register<ZPackage>(Response, ReceiveSnapshot);
      }
    }

    public void Tick(ZNet current, double now) {
      ObserveWorld(current);
      if (!current || now < nextCheck) return;
      nextCheck = now + 0.25;
      foreach (var peer in current.GetPeers()) ObservePeer(current, peer);
      registered.RemoveWhere(rpc => !rpc.IsConnected());
      if (current.IsServer()) {
        subscribers.RemoveWhere(rpc => !rpc.IsConnected());
        extendedSubscribers.RemoveWhere(rpc => !rpc.IsConnected());
        colorSubscribers.RemoveWhere(rpc => !rpc.IsConnected());
        // Sends only when a subscriber exists and some local value differs from the last snapshot.
        if (subscribers.Count == 0 || !ReadLocalChanges()) return;
        foreach (var rpc in subscribers) SendSnapshot(rpc);
        return;
      }

      var serverPeer = current.GetServerPeer();
      var connected = serverPeer != null && serverPeer.IsReady() &&
                      serverPeer.m_rpc.IsConnected() ? serverPeer.m_rpc : null;
      // With the same host, a missing reply triggers older requests every half second: version 2,
      // then 1, after which fallbackVersion reaches 0 and requests stop.
      if (server == connected) {
        if (server != null && !FollowingServer && fallbackVersion > 0 &&
            now >= legacyRequestAt) {
          legacyRequestAt = now + 0.5;
          server.Invoke(Request, new object[] { fallbackVersion-- });
        }
        return;
      }
      // A new or lost host drops the old values first, then a version 4 request restarts the
      // deadline and the fallback countdown.
      ClearOverride();
      server = connected;
      if (server == null) return;
      responseDeadline = now + 2;
      legacyRequestAt = now + 0.5;
      fallbackVersion = 2;
      server.Invoke(Request, new object[] { 4 });
    }

    void ReceiveRequest(ZRpc sender, int version) {
      // Only a live host accepts requests, and only for versions 1, 2 or 4 from a ready, connected
      // peer it has registered.
      if (!world || !world.IsServer() || !ReferenceEquals(world, ZNet.instance) ||
          version != 1 && version != 2 && version != 4 ||
          !registered.Contains(sender) || !sender.IsConnected() ||
          !world.GetPeers().Exists(peer =>
            peer.m_rpc == sender && peer.IsReady())) return;
      var addedAll = subscribers.Add(sender);
      var addedExtended = version == 4 ? colorSubscribers.Add(sender) :
                          version == 2 && extendedSubscribers.Add(sender);
      // A repeated request adds nothing and gets no reply.
      if (!addedAll && !addedExtended) return;
      // Changed values go to every subscriber; otherwise only the new subscriber needs the current
      // snapshot.
      if (ReadLocalChanges()) {
        foreach (var peer in subscribers)
          if (peer.IsConnected()) SendSnapshot(peer);
      } else SendSnapshot(sender);
    }

    bool ReadLocalChanges() {
      // A null snapshot counts as a change, so the first call always reports true.
      var changed = snapshot == null;
      if (snapshot == null) snapshot = new object[options.Length];
      for (var i = 0; i < options.Length; i++) {
        var value = options[i].LocalValue;
        if (!Equals(snapshot[i], value)) changed = true;
        snapshot[i] = value;
      }
      return changed;
    }

    void SendSnapshot(ZRpc rpc) {
      var packet = new ZPackage();
      // Version 4 peers get every option, version 2 peers get 28 and others get 27; the count is
      // written first.
      var count = colorSubscribers.Contains(rpc) ? options.Length :
                  extendedSubscribers.Contains(rpc) ? TrailOptionCount :
                  LegacyOptionCount;
      packet.Write(count);
      for (var i = 0; i < count; i++)
        switch (snapshot[i]) {
          case bool value: packet.Write(value ? 1 : 0); break;
          case int value: packet.Write(value); break;
          case float value: packet.Write(value); break;
        }
      rpc.Invoke(Response, new object[] { packet });
    }

    void ReceiveSnapshot(ZRpc sender, ZPackage packet) {
      if (!world || world.IsServer() || !ReferenceEquals(world, ZNet.instance) ||
          sender != server || sender != world.GetServerRPC()) return;
      // Each entry and the leading count take four bytes, so 27 options make 112 bytes and give a
      // count of 27.
      var count = packet.Size() / 4 - 1;
      if (count != LegacyOptionCount && count != TrailOptionCount &&
          count != options.Length ||
          packet.Size() != (count + 1) * 4) return;
      var values = new object[count];
      try {
        if (packet.ReadInt() != count) return;
        for (var i = 0; i < values.Length; i++) {
          object value;
          // The type read for each entry follows the local option's current value type, and a bool
          // must arrive as 0 or 1.
          switch (options[i].LocalValue) {
            case bool _:
              var number = packet.ReadInt();
              if (number != 0 && number != 1) return;
              value = number != 0; break;
            case int _: value = packet.ReadInt(); break;
            case float _: value = packet.ReadSingle(); break;
            default: return;
          }
          if (!options[i].Accepts(value)) return;
          values[i] = value;
        }
      } catch (IOException) { return; }
      // Options beyond a shorter legacy snapshot get null.
      for (var i = 0; i < options.Length; i++)
        options[i].SetServerValue(i < values.Length ? values[i] : null);
      FollowingServer = true;
      changed();
    }

    /// <summary>
    /// Notifies only when host values were actually applied.
    /// </summary>
    void ClearOverride() {
      if (!FollowingServer) return;
      foreach (var option in options) option.SetServerValue(null);
      FollowingServer = false;
      changed();
    }

    /// <summary>
    /// Runs on every world change: it unregisters handlers, forgets subscribers and timers, then
    /// clears any applied host values.
    /// </summary>
    public void Dispose() {
      foreach (var rpc in registered) {
        rpc.Unregister(Request);
        rpc.Unregister(Response);
      }
      registered.Clear();
      subscribers.Clear();
      extendedSubscribers.Clear();
      colorSubscribers.Clear();
      fallbackVersion = 0;
      snapshot = null;
      server = null;
      world = null;
      nextCheck = responseDeadline = legacyRequestAt = 0;
      ClearOverride();
    }
  }
}
