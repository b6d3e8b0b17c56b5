// The host's part, as the game and its loader play it: a world with a local player and a HUD,
// both plug-ins loaded, a few frames with one pickup and one press of the screenshot key.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "garsavik-example");
File.Delete(Path.Combine(Application.persistentDataPath, "evdavio-foto.txt"));

var loc = Localization.instance;
loc.m_language = "Italiano";
loc.m_translations["msg_added"] = "Aggiunto";
loc.m_translations["item_wood"] = "Legno";

var game = new GameObject("_GameMain");
game.AddComponent<Hud>();
game.AddComponent<MessageHud>();
game.AddComponent<DamageText>();
var net = game.AddComponent<ZNet>();
net.m_worldName = "Collina";

var player = new GameObject("Player").AddComponent<Player>();
player.m_playerName = "Garsa";
player.transform.position = new Vector3(120.5f, 32f, -48.2f);
Player.m_localPlayer = player;
new GameObject("Main Camera").AddComponent<Camera>().transform.position = player.transform.position + new Vector3(0f, 2f, -4f);

Chainloader.Load(Assembly.Load("GarsaVikInterfaccia"));
Chainloader.Load(Assembly.Load("GarsaVikFoto"));

Frame.Run();
var wood = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added $item_wood", 12, wood);
Input.Pressed.Add(KeyCode.F12);
for (int i = 0; i < 10; i++) Frame.Run();

Console.WriteLine();
Console.WriteLine("== log");
foreach (var line in ManualLogSource.Lines) Console.WriteLine(line);
Console.WriteLine("== evdavio-foto.txt");
foreach (var line in File.ReadAllLines(Path.Combine(Application.persistentDataPath, "evdavio-foto.txt"))) Console.WriteLine(line);
Console.WriteLine("== texts drawn by the last frame");
foreach (var d in Frame.Texts) Console.WriteLine(d);
