using System;
using System.Collections.Generic;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Tracks which in-process controller currently owns each serial port, so the UI
    /// can refuse two controllers pointed at the same device. Enforcement is cooperative:
    /// controllers claim a port name before calling <see cref="PixoSerialPort.Open"/> and
    /// release it when they are done. Ports opened outside this arbiter bypass the
    /// check entirely.
    ///
    /// Two claim kinds exist:
    ///   * exclusive — linear device traffic
    ///   * shared    — raw byte tunnels; two shared claimants may share a port, but an
    ///                 exclusive claim always blocks
    /// </summary>
    public static class SerialPortArbiter
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Names are compared ignoring case, so "COM3" and "com3" are the same claim.
        /// </summary>
        private static readonly Dictionary<string, Claim> _claims =
            new(StringComparer.OrdinalIgnoreCase);

        private sealed class Claim
        {
            public string Owner;
            public bool Exclusive;
            /// <summary>
            /// Starts at 1 for the claimant that created it.
            /// </summary>
            public int Holders = 1;
        }

        private sealed class Token : IDisposable
        {
            private Action _release;
            public Token(Action release) => _release = release;

            public void Dispose()
            {
                // Swapping out the delegate makes Dispose idempotent. A second Dispose releases
                // nothing.
                var release = _release;
                _release = null;
                release?.Invoke();
            }
        }

        /// <summary>
        /// Claims <paramref name="portName"/> for <paramref name="owner"/>. Returns null
        /// (and sets <paramref name="heldBy"/>) when a conflicting controller owns the
        /// port; otherwise returns a token the caller must dispose to release the claim.
        /// </summary>
        public static IDisposable TryAcquire(
            string portName,
            string owner,
            bool exclusive,
            out string heldBy)
        {
            heldBy = null;
            // Returns null with heldBy also null. Callers can tell this apart from a conflict
            // because heldBy is non-null only on a conflict.
            if (string.IsNullOrEmpty(portName))
                return null;

            lock (_lock)
            {
                if (_claims.TryGetValue(portName, out Claim existing))
                {
                    // Exclusive blocks everything; a shared claim only blocks when the
                    // requester is exclusive itself.
                    if (exclusive || existing.Exclusive)
                    {
                        heldBy = existing.Owner;
                        return null;
                    }
                    // Shared + shared: no ownership change; the claim lasts until its last holder releases it.
                    existing.Holders++;
                }

                // A shared claimant that joins keeps the first claimant as Owner, so CurrentOwner
                // reports the first one.
                var claim = existing ?? new Claim { Owner = owner, Exclusive = exclusive };
                _claims[portName] = claim;
                return new Token(release: () =>
                {
                    lock (_lock)
                    {
                        // Only release if the claim is still ours (defensive against a
                        // double-dispose clearing a later claim) and no other holder shares it.
                        if (_claims.TryGetValue(portName, out Claim current)
                            && ReferenceEquals(current, claim) && --claim.Holders == 0)
                        {
                            _claims.Remove(portName);
                        }
                    }
                });
            }
        }

        /// <summary>Returns the current owner of <paramref name="portName"/>, or null when unclaimed.</summary>
        public static string CurrentOwner(string portName)
        {
            lock (_lock)
            {
                return _claims.TryGetValue(portName, out Claim claim) ? claim.Owner : null;
            }
        }
    }
}
