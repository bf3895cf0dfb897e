using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    internal class Teleporter : MonoBehaviour
    {
        public bool Busy; public int Done, Total; public string Label, Status;
        public void Cancel() { throw new NotImplementedException(); }
        public void MovePlayers(int mode, ExtractionPoint target, List<PlayerAvatar> only) { throw new NotImplementedException(); }
        public void BringValuables() { throw new NotImplementedException(); }
        public void BringCategories(IEnumerable<string> cats, int n = 0) { throw new NotImplementedException(); }
    }
}
