// Stand-in for the script hook's Rage library (not the real one): cooperative fibers. Each fiber
// runs on its own thread, but only one runs at a time: HostControl.RunFrame hands the turn to each
// fiber whose wake time has come and waits until it yields, sleeps or ends.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Rage
{
    public sealed class GameFiber
    {
        [ThreadStatic]
        private static GameFiber _current;
        private static readonly List<GameFiber> Fibers = new List<GameFiber>();
        private static readonly SemaphoreSlim TurnBack = new SemaphoreSlim(0);

        private readonly SemaphoreSlim _turn = new SemaphoreSlim(0);
        private readonly ThreadStart _body;
        private uint _wakeAt;
        private bool _started;

        private GameFiber(ThreadStart body, string name)
        {
            _body = body;
            Name = name ?? "GameFiber";
            IsAlive = true;
        }

        public string Name { get; private set; }
        public bool IsAlive { get; private set; }

        public static GameFiber StartNew(ThreadStart body, string name = null)
        {
            GameFiber fiber = new GameFiber(body, name);
            lock (Fibers) Fibers.Add(fiber);
            return fiber;
        }

        /// <summary>Gives the turn back until the next frame.</summary>
        public static void Yield() { Sleep(0); }

        public static void Wait(int milliseconds) { Sleep(milliseconds); }

        /// <summary>Gives the turn back until GameTime has passed the time. Outside a fiber it returns at once.</summary>
        public static void Sleep(int milliseconds)
        {
            GameFiber fiber = _current;
            if (fiber == null) return;
            fiber._wakeAt = Game.GameTime + (uint)Math.Max(1, milliseconds);
            TurnBack.Release();
            fiber._turn.Wait();
        }

        internal static void RunAll()
        {
            GameFiber[] fibers;
            lock (Fibers) fibers = Fibers.ToArray();
            foreach (GameFiber fiber in fibers)
            {
                if (fiber.IsAlive && Game.GameTime >= fiber._wakeAt) fiber.RunTurn();
            }

            lock (Fibers) Fibers.RemoveAll(f => !f.IsAlive);
        }

        /// <summary>Forgets every fiber; their threads stay parked for good.</summary>
        internal static void Reset()
        {
            lock (Fibers) Fibers.Clear();
        }

        private void RunTurn()
        {
            if (!_started)
            {
                _started = true;
                new Thread(Run) { IsBackground = true, Name = Name }.Start();
            }
            else
            {
                _turn.Release();
            }

            TurnBack.Wait();
        }

        private void Run()
        {
            _current = this;
            try
            {
                _body();
            }
            catch (Exception ex)
            {
                HostControl.Log("GameFiber " + Name + " ended by an exception: " + ex);
            }
            finally
            {
                IsAlive = false;
                TurnBack.Release();
            }
        }
    }
}
