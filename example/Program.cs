// Plays the host's part: BepInEx loads the plugin into Unity, the game boots to its main menu,
// and frames run until the plugin quits.
using BepInEx;
using UnityEngine;

Chainloader.Load<HOTServerPlugin>();
Game.Boot();
PlayerLoop.Run();
