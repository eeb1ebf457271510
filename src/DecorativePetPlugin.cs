/*
 * Adds named companion creatures to the game that can be spawned and controlled by a "pet" console
 * command or a "/pet" chat message. Chat commands are packed into a prefixed chat line carrying a
 * request id; the server intercepts that line in the chat RPC, drops duplicates and runs the
 * command. Spawned creatures are tagged through string keys on their network object, tracked in
 * PetRecord entries, and every half second are kept calm, made to follow and teleported back to
 * their owner. Harmony patches block damage, targeting, attacks and pickup for tagged creatures,
 * and add mode text to their hover labels. All game types are reached by reflection on type and
 * member names.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace DecorativePet
{
    /// <summary>
    /// Plugin entry point that holds the pet list, the chat dedupe history and the config entries;
    /// the nested Harmony patch classes reach it through the static _instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class DecorativePetPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ua.jallerix.decorativepet";
        public const string PluginName = "Decorative Pet";
        public const string PluginVersion = "1.5.0";

        /// <summary>
        /// Network-object keys written on every spawned pet; a marker value of "1" is what IsPetZdo
        /// tests, so every patch below recognises pets by these keys and not by the cached list.
        /// </summary>
        private const string MarkerKey = "ua.jallerix.decorativepet.marker";
        private const string NameKey = "ua.jallerix.decorativepet.name";
        private const string OwnerKey = "ua.jallerix.decorativepet.owner";
        private const string PrefabKey = "ua.jallerix.decorativepet.prefab";
        private const string FollowKey = "ua.jallerix.decorativepet.follow";
        private const string IgnoreEnemiesKey = "ua.jallerix.decorativepet.ignore_enemies";
        /// <summary>
        /// Text that starts a chat line carrying a pet command; TryParseChatCommand also accepts
        /// this same text without its first character.
        /// </summary>
        private const string ChatCommandPrefix = "\u200B[DecorativePetCmd] ";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static patch methods and DispatchConsole go
        /// through it and do nothing while it is null.
        /// </summary>
        private static DecorativePetPlugin _instance;
        private Harmony _harmony;
        /// <summary>
        /// Maps a type name to its resolved Type, or to null when the lookup failed, so a missing
        /// type is searched for once only.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Per-pet state kept on the peer that tracked the pet, with the original attack setup
        /// saved so ignore mode can be turned off again.
        /// </summary>
        private sealed class PetRecord
        {
            /// <summary>
            /// The pet's network view; TrackPetView uses reference equality on it to avoid tracking
            /// the same pet twice.
            /// </summary>
            public object View;
            public object GameObject;
            public object Zdo;
            public string Name;
            public string Owner;
            public string Prefab;
            public bool Follow;
            public bool IgnoreEnemies;
            /// <summary>
            /// Cached owner player object, refreshed by name in ApplyPetBehaviour and
            /// ApplyNativeFollow once it is null or destroyed.
            /// </summary>
            public object OwnerPlayer;
            public object Character;
            public object Tameable;
            public object MonsterAI;
            /// <summary>
            /// Set only when m_attacks is a non-array IList; it is cleared in place for ignore mode
            /// and refilled from AttackEntries.
            /// </summary>
            public IList AttackList;
            /// <summary>
            /// Copy of the attack list taken when tracking starts, before ignore mode can empty the
            /// live list.
            /// </summary>
            public List<object> AttackEntries;
            public object SecondaryAttack;
            public object AttackContainer;
            /// <summary>
            /// Zero-length array of the same element type, swapped in for m_attacks when the
            /// attacks are stored as an array.
            /// </summary>
            public object EmptyAttackContainer;
            /// <summary>
            /// Value of every bool field on the AI whose name contains "attack", read at tracking
            /// time; RestoreAttackFlags writes these values back.
            /// </summary>
            public Dictionary<string, bool> AttackFlags;
        }

        /// <summary>
        /// Binds the four config entries before patching, because PrintHelp, SpawnFromCommand and
        /// TeleportIfTooFar read them. PatchAll applies every nested [HarmonyPatch] class; a
        /// failure there is logged and the plugin stays loaded without its patches.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _defaultPrefab = Config.Bind("Pet", "DefaultPrefab", "Wolf", "Vanilla prefab name used by 'pet spawn' (Wolf, Boar, Lox, Chicken, Deer, ...). ");
            _defaultName = Config.Bind("Pet", "DefaultName", "Рекс", "Name used by 'pet spawn' when no name is supplied.");
            _followDistance = Config.Bind("Pet", "FollowDistance", 3f, "How close the pet stays to its owner, in metres.");
            _teleportDistance = Config.Bind("Pet", "TeleportDistance", 15f, "If the pet is farther than this many metres from its owner, teleport it back.");
            try
            {
                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll();
                Logger.LogInfo("Decorative Pet " + PluginVersion + " loaded. Type '/pet help' in the Valheim chat.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to initialize Decorative Pet: " + ex);
            }
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's id, then forgets the tracked
            // pets; _instance is cleared only when it still points at this object.
            _harmony?.UnpatchAll(PluginGuid);
            _cachedPets.Clear();
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        private readonly List<PetRecord> _cachedPets = new List<PetRecord>();
        private DateTime _nextBehaviourUtc = DateTime.MinValue;
        private const double BehaviourIntervalSeconds = 0.5;
        /// <summary>
        /// Queue and set together form a bounded history of chat request ids: the set answers
        /// lookups and the queue records insertion order for eviction.
        /// </summary>
        private readonly Queue<string> _handledChatRequestOrder = new Queue<string>();
        private readonly HashSet<string> _handledChatRequests = new HashSet<string>(StringComparer.Ordinal);
        private const int ChatRequestHistoryLimit = 256;
        /// <summary>
        /// Hover state written by SetHoveredPet from the hover-text patches and read by OnGUI to
        /// draw the food and mode panel.
        /// </summary>
        private object _hoveredPet;
        private object _hoveredPetZdo;
        private DateTime _hoveredUntilUtc;
        private ConfigEntry<string> _defaultPrefab;
        private ConfigEntry<string> _defaultName;
        private ConfigEntry<float> _followDistance;
        private ConfigEntry<float> _teleportDistance;

        /// <summary>
        /// Runs ApplyPetBehaviour at most every BehaviourIntervalSeconds and only while pets are
        /// tracked; the next run time is set before the work so a slow pass does not shorten the
        /// interval.
        /// </summary>
        private void Update()
        {
            if (_cachedPets.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            if (now < _nextBehaviourUtc) return;
            _nextBehaviourUtc = now.AddSeconds(BehaviourIntervalSeconds);
            ApplyPetBehaviour();
        }

        /// <summary>
        /// Each hover-text call reopens a 300 ms window, so the panel stays on screen only while
        /// the game keeps asking for the hover text.
        /// </summary>
        private void SetHoveredPet(object tameable, object zdo)
        {
            _hoveredPet = tameable;
            _hoveredPetZdo = zdo;
            _hoveredUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        }

        /// <summary>
        /// Draws a box and a label just below the screen centre using reflected GUI calls. With a
        /// 1920x1080 screen the box is at x 840, y 585, size 240x44, and the label sits 10 pixels
        /// in and 6 down inside it. Any reflection failure skips the frame silently.
        /// </summary>
        private void OnGUI()
        {
            if (_hoveredPetZdo == null || DateTime.UtcNow > _hoveredUntilUtc) return;
            Type screenType = FindType("UnityEngine.Screen");
            Type rectType = FindType("UnityEngine.Rect");
            Type guiType = FindType("UnityEngine.GUI");
            if (screenType == null || rectType == null || guiType == null) return;
            try
            {
                float w = Convert.ToSingle(GetStaticMember(screenType, "width"), CultureInfo.InvariantCulture);
                float h = Convert.ToSingle(GetStaticMember(screenType, "height"), CultureInfo.InvariantCulture);
                ConstructorInfo ctor = rectType.GetConstructor(new[] { typeof(float), typeof(float), typeof(float), typeof(float) });
                if (ctor == null) return;
                object box = ctor.Invoke(new object[] { w / 2f - 120f, h / 2f + 45f, 240f, 44f });
                object label = ctor.Invoke(new object[] { w / 2f - 110f, h / 2f + 51f, 220f, 18f });
                InvokeStaticCompatible(guiType, "Box", box, "");
                // Shows the current state read from the network object, so it matches whatever the
                // server last wrote, not the local PetRecord.
                string mode = GetZdoString(_hoveredPetZdo, IgnoreEnemiesKey) == "1" ? LocalText("Ігнор", "Ignore") : LocalText("Атака", "Attack");
                InvokeStaticCompatible(guiType, "Label", label, LocalText("Їжа: ", "Food: ") + FoodBarText(_hoveredPet) + "   " + LocalText("Режим: ", "Mode: ") + mode);
            }
            catch { }
        }

        /// <summary>
        /// Turns FoodText output into plain characters for the label: it drops everything up to the
        /// first space (the "Food: " prefix) and swaps the block characters for '#' and '-'. For
        /// "Food: █████░░░░░ 50%" the result is "#####----- 50%"; an empty string gives ten dashes.
        /// </summary>
        private static string FoodBarText(object tameable)
        {
            string food = FoodText(tameable);
            if (food.IndexOf(" 0%", StringComparison.Ordinal) >= 0) return "---------- 0%";
            if (food.IndexOf("100%", StringComparison.Ordinal) >= 0) return "########## 100%";
            return food.Length == 0 ? "----------" : food.Substring(food.IndexOf(' ') + 1).Replace('█', '#').Replace('░', '-');
        }

        /// <summary>
        /// Calls the first static overload with the right parameter count that does not throw; used
        /// for GUI.Box and GUI.Label, whose overloads all take positional arguments.
        /// </summary>
        private static bool InvokeStaticCompatible(Type type, string name, params object[] args)
        {
            if (type == null) return false;
            foreach (MethodInfo method in type.GetMethods(AccessTools.all).Where(m => m.Name == name && m.IsStatic))
            {
                if (method.GetParameters().Length != args.Length) continue;
                try
                {
                    method.Invoke(null, args);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Registers the "pet" console command after the terminal has initialised. It picks a
        /// ConsoleCommand constructor with at least three parameters and a delegate parameter,
        /// ranking those whose delegate returns void first. Any exception is logged at debug level,
        /// so a failed attempt is retried on the next InitTerminal postfix.
        /// </summary>
        private void TryRegisterCommand()
        {
            try
            {
                Type terminal = FindType("Terminal");
                if (terminal == null) return;
                // The static command list is only checked for presence here; the new
                // ConsoleCommand instance is not stored by this method.
                FieldInfo commandsField = FindFieldNoLog(terminal, "commands", true);
                if (commandsField == null) return;
                object commandList = commandsField.GetValue(null);
                if (commandList == null) return;

                Type commandType = terminal.GetNestedType("ConsoleCommand", BindingFlags.Public | BindingFlags.NonPublic);
                if (commandType == null) return;
                ConstructorInfo ctor = commandType.GetConstructors(AccessTools.all)
                    .Where(c => c.GetParameters().Length >= 3)
                    .Where(c => c.GetParameters().Any(p => typeof(Delegate).IsAssignableFrom(p.ParameterType)))
                    .OrderByDescending(c =>
                    {
                        Type delegateType = c.GetParameters().FirstOrDefault(p => typeof(Delegate).IsAssignableFrom(p.ParameterType))?.ParameterType;
                        MethodInfo invoke = delegateType?.GetMethod("Invoke");
                        return invoke != null && invoke.ReturnType == typeof(void) ? 1 : 0;
                    })
                    .FirstOrDefault();
                if (ctor == null) return;

                ParameterInfo[] parameters = ctor.GetParameters();
                object[] args = new object[parameters.Length];
                int stringIndex = 0;
                bool registered = false;
                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo p = parameters[i];
                    Type t = p.ParameterType;
                    // The first string parameter receives the command name and every later string
                    // parameter the description text.
                    if (t == typeof(string)) args[i] = stringIndex++ == 0 ? "pet" : "Spawn and control a named, passive vanilla companion.";
                    else if (!registered && typeof(Delegate).IsAssignableFrom(t))
                    {
                        args[i] = BuildConsoleDelegate(t);
                        registered = args[i] != null;
                    }
                    else if (p.HasDefaultValue) args[i] = p.DefaultValue;
                    else args[i] = GetDefault(t);
                }
                // Without a handler delegate the command would do nothing, so the constructor is
                // not called at all.
                if (!registered) return;
                ctor.Invoke(args);
                // Asks the terminal instance to rebuild its command list so the new command is
                // offered immediately.
                TryInvokeCompatible(GetStaticMember(terminal, "m_terminal") ?? GetStaticMember(terminal, "instance"), "updateCommandList");
                Logger.LogInfo("Registered console command: pet");
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Decorative Pet command registration is waiting: " + ex.Message);
            }
        }

        /// <summary>
        /// Compiles a lambda of the exact delegate type the game expects. Its single argument is
        /// boxed to object and passed to DispatchConsole; when the delegate returns a value, the
        /// lambda returns that type's default after the call. Delegates with any other parameter
        /// count are rejected with null.
        /// </summary>
        private static Delegate BuildConsoleDelegate(Type delegateType)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            if (invoke == null || invoke.GetParameters().Length != 1) return null;
            ParameterExpression parameter = Expression.Parameter(invoke.GetParameters()[0].ParameterType, "args");
            MethodInfo dispatch = typeof(DecorativePetPlugin).GetMethod("DispatchConsole", BindingFlags.Static | BindingFlags.NonPublic);
            Expression call = Expression.Call(dispatch, Expression.Convert(parameter, typeof(object)));
            Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Block(call, Expression.Default(invoke.ReturnType));
            return Expression.Lambda(delegateType, body, parameter).Compile();
        }

        /// <summary>
        /// Static entry for the compiled delegate, which has no target object; it routes to the
        /// live plugin instance.
        /// </summary>
        private static void DispatchConsole(object eventArgs)
        {
            _instance?.HandleConsole(eventArgs);
        }

        /// <summary>
        /// Reads the whole typed line, falling back to ArgsAll, and makes sure the token list
        /// starts with "pet". The owner is the local player's name and the position the local
        /// player's transform position, so console commands act on the local player's own pets.
        /// </summary>
        private void HandleConsole(object eventArgs)
        {
            string line = Convert.ToString(GetMember(eventArgs, "FullLine"), CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(line)) line = Convert.ToString(GetMember(eventArgs, "ArgsAll"), CultureInfo.InvariantCulture);
            List<string> args = Tokenize(line);
            if (args.Count == 0) { PrintHelp(false); return; }
            if (!string.Equals(args[0], "pet", StringComparison.OrdinalIgnoreCase)) args.Insert(0, "pet");
            object position = GetPosition(GetMember(GetLocalPlayer(), "transform"));
            ExecuteCommand(args, GetLocalPlayerName(), position, false);
        }

        /// <summary>
        /// Chat commands are executed only on the server. A request carrying an id that was already
        /// handled returns early, so a message delivered more than once runs once; a request
        /// without an id is never deduplicated.
        /// </summary>
        private void HandleChatCommand(List<string> tokens, string requestId, string ownerName, object chatPosition)
        {
            if (!IsServer()) return;
            if (!string.IsNullOrWhiteSpace(requestId) && !MarkChatRequest(requestId)) return;
            if (string.IsNullOrWhiteSpace(ownerName)) ownerName = "Pet owner";
            ExecuteCommand(tokens, ownerName, chatPosition, true);
        }

        /// <summary>
        /// Returns false for a repeated id. Once more than 256 ids are stored, the oldest are
        /// evicted from both the queue and the set, so the 257th new id removes the first.
        /// </summary>
        private bool MarkChatRequest(string requestId)
        {
            if (_handledChatRequests.Contains(requestId)) return false;
            _handledChatRequests.Add(requestId);
            _handledChatRequestOrder.Enqueue(requestId);
            while (_handledChatRequestOrder.Count > ChatRequestHistoryLimit)
                _handledChatRequests.Remove(_handledChatRequestOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Common dispatcher for console and chat commands. tokens[1] is the lower-cased
        /// subcommand, several having aliases; a missing subcommand or an unknown word prints the
        /// help text.
        /// </summary>
        private void ExecuteCommand(List<string> tokens, string ownerName, object requestedPosition, bool fromChat)
        {
            if (tokens == null || tokens.Count == 0) { PrintHelp(fromChat); return; }
            if (!string.Equals(tokens[0], "pet", StringComparison.OrdinalIgnoreCase)) tokens.Insert(0, "pet");
            string subcommand = tokens.Count > 1 ? tokens[1].ToLowerInvariant() : "help";
            switch (subcommand)
            {
                case "spawn": SpawnFromCommand(tokens, ownerName, requestedPosition, fromChat); break;
                case "name":
                case "rename": RenameFromCommand(tokens, ownerName, fromChat); break;
                case "follow": SetFollowForOwner(true, ownerName, fromChat); break;
                case "stay":
                case "stop": SetFollowForOwner(false, ownerName, fromChat); break;
                case "ignore":
                case "passive": SetIgnoreEnemiesForOwner(true, ownerName, fromChat); break;
                case "attack":
                case "aggressive": SetIgnoreEnemiesForOwner(false, ownerName, fromChat); break;
                case "remove":
                case "delete": RemoveOwnedPets(ownerName, fromChat); break;
                case "list": ListPets(ownerName, fromChat); break;
                default: PrintHelp(fromChat); break;
            }
        }

        /// <summary>
        /// Token 2 is the prefab and everything after it is joined into the name, so "pet spawn
        /// Boar Little Pig" gives prefab Boar and name "Little Pig". Missing parts fall back to the
        /// config defaults, and an empty default name becomes "Pet".
        /// </summary>
        private void SpawnFromCommand(List<string> tokens, string ownerName, object requestedPosition, bool fromChat)
        {
            string prefab = tokens.Count > 2 && !string.IsNullOrWhiteSpace(tokens[2]) ? tokens[2] : _defaultPrefab.Value;
            string petName = tokens.Count > 3 ? string.Join(" ", tokens.Skip(3).ToArray()) : _defaultName.Value;
            if (string.IsNullOrWhiteSpace(petName)) petName = "Pet";
            if (!IsServer())
            {
                CommandMessage("[DecorativePet] Spawn must be handled by the world host/server.", fromChat);
                return;
            }
            // On a dedicated server the owner may not be found by name; the chat RPC position is
            // then used, lowered by 1.5 on y.
            object player = FindPlayerByName(ownerName);
            object playerPosition = GetPosition(GetMember(player, "transform"));
            if (playerPosition == null) playerPosition = OffsetPosition(requestedPosition, 0f, -1.5f, 0f);
            if (playerPosition == null) { CommandMessage("[DecorativePet] The requesting player is not ready yet.", fromChat); return; }
            // The pet appears 2 metres along x from the owner and takes the owner's rotation when
            // one is available.
            object position = OffsetPosition(playerPosition, 2f, 0f, 0f);
            object ownerRotation = GetMember(GetMember(player, "transform"), "rotation");
            object spawned = CreateNetworkPet(prefab, petName, position, ownerName, player, ownerRotation);
            if (spawned != null) CommandMessage("[DecorativePet] Spawned " + prefab + " '" + petName + "' for " + ownerName + ".", fromChat);
        }

        /// <summary>
        /// Everything after "name" becomes the new name, and every pet whose owner matches exactly
        /// is renamed. The name key is written first so the stored value and the visible name
        /// agree.
        /// </summary>
        private void RenameFromCommand(List<string> tokens, string ownerName, bool fromChat)
        {
            if (tokens.Count < 3) { CommandMessage("Usage: /pet name <new name>", fromChat); return; }
            string newName = string.Join(" ", tokens.Skip(2).ToArray());
            int changed = 0;
            foreach (PetRecord pet in _cachedPets.ToList())
            {
                if (!string.Equals(pet.Owner, ownerName, StringComparison.Ordinal)) continue;
                SetZdoString(pet.Zdo, NameKey, newName);
                ApplyName(pet.GameObject, pet.Zdo, newName);
                pet.Name = newName;
                changed++;
            }
            CommandMessage(changed == 0 ? "[DecorativePet] You do not own a pet yet." : "[DecorativePet] Renamed " + changed + " pet(s) to '" + newName + "'.", fromChat);
        }

        /// <summary>
        /// Owner matching is ordinal and case-sensitive. The flag is stored on the network object
        /// as "1" or "0" and then applied to the AI follow target.
        /// </summary>
        private void SetFollowForOwner(bool follow, string ownerName, bool fromChat)
        {
            int changed = 0;
            foreach (PetRecord pet in _cachedPets.ToList())
            {
                if (!string.Equals(pet.Owner, ownerName, StringComparison.Ordinal)) continue;
                SetZdoString(pet.Zdo, FollowKey, follow ? "1" : "0");
                pet.Follow = follow;
                ApplyNativeFollow(pet, follow);
                changed++;
            }
            CommandMessage(changed == 0 ? "[DecorativePet] You do not own a pet yet." : "[DecorativePet] Pet mode: " + (follow ? "follow" : "stay") + ".", fromChat);
        }

        /// <summary>
        /// Unlike the other owner commands this one trims the owner names and compares them
        /// case-insensitively, so " Bob" matches "bob".
        /// </summary>
        private void SetIgnoreEnemiesForOwner(bool ignore, string ownerName, bool fromChat)
        {
            int changed = 0;
            string normalizedOwner = ownerName?.Trim();
            foreach (PetRecord pet in _cachedPets.ToList())
            {
                if (string.Equals(pet.Owner?.Trim(), normalizedOwner, StringComparison.OrdinalIgnoreCase))
                {
                    pet.IgnoreEnemies = ignore;
                    SetZdoString(pet.Zdo, IgnoreEnemiesKey, ignore ? "1" : "0");
                    ApplyIgnoreMode(pet);
                    changed++;
                }
            }
            // When nothing matched, the same owner test is repeated; if it is still empty and
            // exactly one pet is tracked, that single pet is switched whoever owns it.
            if (changed == 0)
            {
                IEnumerable<PetRecord> fallback = _cachedPets.Where(pet => string.Equals(pet.Owner?.Trim(), normalizedOwner, StringComparison.OrdinalIgnoreCase)).ToList();
                if (!fallback.Any() && _cachedPets.Count == 1) fallback = _cachedPets.ToList();
                foreach (PetRecord pet in fallback)
                {
                    pet.IgnoreEnemies = ignore;
                    SetZdoString(pet.Zdo, IgnoreEnemiesKey, ignore ? "1" : "0");
                    ApplyIgnoreMode(pet);
                    changed++;
                }
            }
            CommandMessage(changed == 0 ? "[DecorativePet] You do not own a pet yet." : "[DecorativePet] Pet aggression: " + (ignore ? "disabled" : "enabled") + ".", fromChat);
        }

        /// <summary>
        /// Server only. A record leaves the cache only when its network object was destroyed, so a
        /// pet that could not be destroyed stays tracked and keeps its behaviour.
        /// </summary>
        private void RemoveOwnedPets(string ownerName, bool fromChat)
        {
            if (!IsServer()) { CommandMessage("[DecorativePet] Remove must be handled by the world host/server.", fromChat); return; }
            int removed = 0;
            foreach (PetRecord pet in _cachedPets.ToList())
            {
                if (!string.Equals(pet.Owner, ownerName, StringComparison.Ordinal)) continue;
                if (DestroyNetworkPet(pet))
                {
                    _cachedPets.Remove(pet);
                    removed++;
                }
            }
            CommandMessage("[DecorativePet] Removed " + removed + " pet(s).", fromChat);
        }

        /// <summary>
        /// The console lists every tracked pet, while a chat request lists only those owned by the
        /// sender.
        /// </summary>
        private void ListPets(string ownerName, bool fromChat)
        {
            IEnumerable<PetRecord> pets = _cachedPets;
            if (fromChat) pets = pets.Where(p => string.Equals(p.Owner, ownerName, StringComparison.Ordinal)).ToList();

            List<PetRecord> materialized = pets.ToList();
            if (materialized.Count == 0) { CommandMessage("[DecorativePet] No decorative pets found for this player.", fromChat); return; }
            foreach (PetRecord pet in materialized)
                CommandMessage("[DecorativePet] " + pet.Prefab + " '" + pet.Name + "' — owner: " + pet.Owner, fromChat);
        }

        private void PrintHelp(bool fromChat)
        {
            CommandMessage("[DecorativePet] /pet spawn [Prefab] [Name] | /pet name <Name> | /pet follow | /pet stay | /pet ignore | /pet attack | /pet list | /pet remove", fromChat);
            CommandMessage("[DecorativePet] Default prefab: " + _defaultPrefab.Value + "; default name: " + _defaultName.Value + ".", fromChat);
        }

        /// <summary>
        /// Chat-originated replies go back through chat so the sender sees them; console replies go
        /// to the local terminal.
        /// </summary>
        private void CommandMessage(string message, bool fromChat)
        {
            if (fromChat)
            {
                SendChatNotice(message);
                return;
            }
            Print(message);
        }

        /// <summary>
        /// Sends the command to the host as chat text of the form prefix, request id, '|', joined
        /// tokens. The new id lets the server ignore a repeated delivery. Tokens are rejoined with
        /// single spaces, so a quoted multi-word name reaches the server unquoted and is split
        /// again there.
        /// </summary>
        private void SendChatCommand(List<string> tokens)
        {
            object chat = GetStaticMember(FindType("Chat"), "instance");
            Type talkerType = FindType("Talker+Type") ?? FindType("Talker/Type") ?? FindType("Talker")?.GetNestedType("Type", AccessTools.all);
            if (chat == null || talkerType == null)
            {
                Print("[DecorativePet] Chat is not ready yet.");
                return;
            }
            string requestId = Guid.NewGuid().ToString("N");
            string payload = string.Join(" ", tokens.ToArray());
            string networkText = ChatCommandPrefix + requestId + "|" + payload;
            // The Talker type value is built from the number 2 as it stands; SendText is then
            // called with whichever overload accepts these two arguments.
            object talkerAll = Enum.ToObject(talkerType, 2);
            if (!TryInvokeCompatible(chat, "SendText", talkerAll, networkText))
                Print("[DecorativePet] Could not send the pet command to the host.");
        }

        /// <summary>
        /// Sends a reply as a normal chat line; when chat is unavailable or no overload accepts the
        /// arguments, the reply is printed locally instead.
        /// </summary>
        private void SendChatNotice(string message)
        {
            try
            {
                object chat = GetStaticMember(FindType("Chat"), "instance");
                Type talkerType = FindType("Talker+Type") ?? FindType("Talker/Type") ?? FindType("Talker")?.GetNestedType("Type", AccessTools.all);
                if (chat != null && talkerType != null && TryInvokeCompatible(chat, "SendText", Enum.ToObject(talkerType, 2), message))
                    return;
            }
            catch { }
            Print(message);
        }

        /// <summary>
        /// Prefers the input field of the chat's terminal instance and falls back to the chat
        /// object's own field; returns "" when no text can be read.
        /// </summary>
        private static string ReadChatInput(object chat)
        {
            object terminal = GetMember(chat, "m_terminalInstance") ?? chat;
            object input = GetMember(terminal, "m_input") ?? GetMember(chat, "m_input");
            object text = GetMember(input, "text");
            return text == null ? "" : Convert.ToString(text, CultureInfo.InvariantCulture);
        }

        private static void ClearChatInput(object chat)
        {
            object terminal = GetMember(chat, "m_terminalInstance") ?? chat;
            SetMember(GetMember(terminal, "m_input") ?? GetMember(chat, "m_input"), "text", "");
        }

        /// <summary>
        /// Parses the arguments of the chat RPC: index 4 is the text, 1 the position and 3 the
        /// sender. Text without one of the prefixes is not a pet command. For "abc|pet list" the id
        /// is "abc" and the tokens are [pet, list]; a leading '|' or no '|' leaves the id empty, so
        /// that request is never deduplicated.
        /// </summary>
        private static bool TryParseChatCommand(object[] arguments, out List<string> tokens, out string requestId, out string ownerName, out object position)
        {
            tokens = null; requestId = ""; ownerName = ""; position = null;
            if (arguments == null || arguments.Length < 5) return false;
            string text = arguments[4] as string;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string payload = null;
            foreach (string prefix in new[] { ChatCommandPrefix, "[DecorativePetCmd] " })
            {
                if (text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    payload = text.Substring(prefix.Length).Trim();
                    break;
                }
            }
            if (payload == null) return false;
            int separator = payload.IndexOf('|');
            if (separator > 0)
            {
                requestId = payload.Substring(0, separator);
                payload = payload.Substring(separator + 1).Trim();
            }
            tokens = Tokenize(payload);
            if (tokens.Count == 0) return false;
            if (!string.Equals(tokens[0], "pet", StringComparison.OrdinalIgnoreCase)) tokens.Insert(0, "pet");
            position = arguments[1];
            ownerName = GetChatSenderName(arguments[3]);
            return true;
        }

        /// <summary>
        /// The sender may arrive as a plain string or as an object exposing Name, m_name or
        /// UserName; anything else gives "".
        /// </summary>
        private static string GetChatSenderName(object sender)
        {
            if (sender is string s) return s;
            object value = GetMember(sender, "Name") ?? GetMember(sender, "m_name") ?? GetMember(sender, "UserName");
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits on whitespace but keeps double-quoted text together without its quotes, so `spawn
        /// Wolf "Big Rex"` gives [spawn, Wolf, Big Rex]. A lone unmatched quote stays attached to
        /// its word.
        /// </summary>
        private static List<string> Tokenize(string line)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(line)) return tokens;
            foreach (Match match in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
            {
                tokens.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
            }
            return tokens;
        }

        /// <summary>
        /// Writes to the in-game terminal through the AddString overload with the fewest parameters
        /// whose first is a string, filling the other parameters with default values; if no
        /// terminal or overload is found, or the call throws, the message goes to the BepInEx log.
        /// </summary>
        private void Print(string message)
        {
            try
            {
                Type terminalType = FindType("Terminal");
                object terminal = GetStaticMember(terminalType, "m_terminal") ?? GetStaticMember(terminalType, "instance");
                if (terminal != null)
                {
                    MethodInfo add = terminal.GetType().GetMethods(AccessTools.all)
                        .Where(m => m.Name == "AddString" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(string))
                        .OrderBy(m => m.GetParameters().Length)
                        .FirstOrDefault();
                    if (add != null)
                    {
                        ParameterInfo[] p = add.GetParameters();
                        object[] args = new object[p.Length];
                        args[0] = message;
                        for (int i = 1; i < args.Length; i++) args[i] = GetDefault(p[i].ParameterType);
                        add.Invoke(terminal, args);
                        return;
                    }
                }
            }
            catch { }
            Logger.LogInfo(message);
        }

        /// <summary>
        /// Spawns the prefab and tags it as a pet. The prefab is looked up by name, then by
        /// StableHash of the name. The returned network object is non-null only on full success;
        /// each failure prints a reason and returns null.
        /// </summary>
        private object CreateNetworkPet(string prefabName, string petName, object position, string ownerName, object ownerPlayer, object rotation)
        {
            object scene = GetStaticMember(FindType("ZNetScene"), "instance");
            if (scene == null) { Print("[DecorativePet] ZNetScene is not ready."); return null; }
            object prefab = InvokeCompatible(scene, "GetPrefab", prefabName);
            int prefabHash = StableHash(prefabName);
            if (prefab == null) prefab = InvokeCompatible(scene, "GetPrefab", prefabHash);
            if (prefab == null) { Print("[DecorativePet] Vanilla prefab not found: " + prefabName + ". Try Wolf, Boar, Lox, Chicken or Deer."); return null; }
            object instance;
            try
            {
                instance = InstantiatePrefab(prefab, position, rotation);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to instantiate pet prefab: " + ex);
                return null;
            }
            if (instance == null)
            {
                Print("[DecorativePet] Valheim could not instantiate prefab: " + prefabName + ".");
                return null;
            }
            object netView = GetNetView(instance);
            object zdo = GetZdo(netView);
            if (zdo == null) { Print("[DecorativePet] Spawned prefab has no network object: " + prefabName + "."); return null; }
            // The marker is written before tracking, because TrackPetView refuses views whose
            // network object lacks it. New pets start in follow mode with attacks allowed.
            SetZdoString(zdo, MarkerKey, "1");
            SetZdoString(zdo, NameKey, petName);
            SetZdoString(zdo, PrefabKey, prefabName);
            SetZdoString(zdo, OwnerKey, ownerName ?? "");
            SetZdoString(zdo, FollowKey, "1");
            SetZdoString(zdo, IgnoreEnemiesKey, "0");
            // Marks the network object non-persistent by setting its Persistent member to false.
            SetMember(zdo, "Persistent", false);
            TrackPetView(netView, ownerPlayer);
            return zdo;
        }

        /// <summary>
        /// Picks a static, non-generic three-parameter Instantiate overload whose parameter types
        /// accept the given prefab, position and rotation; a missing rotation becomes
        /// Quaternion.identity. Returns null when no overload fits.
        /// </summary>
        private static object InstantiatePrefab(object prefab, object position, object rotation)
        {
            if (prefab == null || position == null) return null;
            Type quaternionType = FindType("UnityEngine.Quaternion");
            if (rotation == null) rotation = GetStaticMember(quaternionType, "identity");
            Type objectType = FindType("UnityEngine.Object");
            MethodInfo instantiate = objectType?.GetMethods(AccessTools.all)
                .Where(m => m.Name == "Instantiate" && m.IsStatic && !m.ContainsGenericParameters)
                .Where(m => m.GetParameters().Length == 3)
                .Where(m =>
                {
                    ParameterInfo[] p = m.GetParameters();
                    return p[0].ParameterType.IsInstanceOfType(prefab) && p[1].ParameterType.IsInstanceOfType(position) && rotation != null && p[2].ParameterType.IsInstanceOfType(rotation);
                })
                .FirstOrDefault();
            return instantiate == null ? null : instantiate.Invoke(null, new[] { prefab, position, rotation });
        }

        /// <summary>
        /// Builds the PetRecord from the values stored on the network object and caches the
        /// creature's components. The attack setup is saved here, before ApplyIgnoreMode can clear
        /// it, because that saved state is the only source for restoring attacks later.
        /// </summary>
        private void TrackPetView(object view, object ownerPlayer)
        {
            if (view == null || _cachedPets.Any(p => p.View == view)) return;
            object zdo = GetZdo(view);
            if (!IsPetZdo(zdo)) return;
            object gameObject = GetMember(view, "gameObject");
            PetRecord pet = new PetRecord
            {
                View = view,
                GameObject = gameObject,
                Zdo = zdo,
                Name = GetZdoString(zdo, NameKey),
                Owner = GetZdoString(zdo, OwnerKey),
                Prefab = GetZdoString(zdo, PrefabKey),
                Follow = GetZdoString(zdo, FollowKey) != "0",
                IgnoreEnemies = GetZdoString(zdo, IgnoreEnemiesKey) == "1",
                OwnerPlayer = ownerPlayer,
                Character = GetComponent(gameObject, FindType("Character")),
                Tameable = GetComponent(gameObject, FindType("Tameable")),
                MonsterAI = GetComponent(gameObject, FindType("MonsterAI"))
            };
            if (pet.MonsterAI != null)
            {
                pet.AttackContainer = GetMember(pet.MonsterAI, "m_attacks");
                // An array is never treated as the list, since arrays cannot be cleared and
                // refilled; arrays are handled by swapping the whole container.
                pet.AttackList = pet.AttackContainer is Array ? null : pet.AttackContainer as IList;
                if (pet.AttackList != null) pet.AttackEntries = pet.AttackList.Cast<object>().ToList();
                pet.SecondaryAttack = GetMember(pet.MonsterAI, "m_secondaryAttack");
                pet.AttackFlags = pet.MonsterAI.GetType().GetFields(AccessTools.all)
                    .Where(f => f.FieldType == typeof(bool) && f.Name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToDictionary(f => f.Name, f => (bool)f.GetValue(pet.MonsterAI));
            }
            // The record joins the cache before the modes are applied, so the periodic pass and
            // the command handlers see it from now on.
            _cachedPets.Add(pet);
            string name = string.IsNullOrWhiteSpace(pet.Name) ? "Pet" : pet.Name;
            ApplyName(pet.GameObject, pet.Zdo, name);
            MakePassiveAndImmortal(pet);
            ApplyIgnoreMode(pet);
            ApplyNativeFollow(pet, pet.Follow);
        }

        /// <summary>
        /// Runs on a copy of the list so commands that change the cache cannot break the loop.
        /// Ignoring pets lose any target each pass; following pets get their owner reattached when
        /// the owner object is gone and are teleported back when too far.
        /// </summary>
        private void ApplyPetBehaviour()
        {
            foreach (PetRecord pet in _cachedPets.ToList())
            {
                if (pet.IgnoreEnemies)
                    ClearMonsterTarget(pet);

                if (pet.Follow)
                {
                    object owner = pet.OwnerPlayer;
                    if (owner == null || IsDestroyed(owner)) { owner = FindPlayerByName(pet.Owner); pet.OwnerPlayer = owner; ApplyNativeFollow(pet, true); }
                    if (owner != null) TeleportIfTooFar(pet, owner);
                }
            }
        }

        /// <summary>
        /// Marks the character tamed and sets current health to the stored maximum; damage itself
        /// is blocked by CharacterDamagePatch.
        /// </summary>
        private void MakePassiveAndImmortal(PetRecord pet)
        {
            if (pet == null || pet.GameObject == null) return;
            if (pet.Character != null)
            {
                InvokeCompatible(pet.Character, "SetTamed", true);
                object maxHealth = GetMember(pet.Character, "m_maxHealth");
                if (maxHealth != null) SetMember(pet.Character, "m_health", maxHealth);
            }
        }

        /// <summary>
        /// Ignore mode turns off every saved attack flag plus two player-object flags, clears the
        /// targets, empties the attacks and the secondary attack, and unalerts the AI. Turning it
        /// off restores the saved flags, attacks and secondary attack.
        /// </summary>
        private void ApplyIgnoreMode(PetRecord pet)
        {
            if (pet == null || pet.MonsterAI == null) return;
            if (pet.IgnoreEnemies)
            {
                IEnumerable<string> flags = pet.AttackFlags == null ? null : pet.AttackFlags.Keys;
                foreach (var name in flags ?? Enumerable.Empty<string>()) SetMember(pet.MonsterAI, name, false);
                SetMember(pet.MonsterAI, "m_attackPlayerObjects", false);
                SetMember(pet.MonsterAI, "m_attackPlayerObjectsWhenAlerted", false);
                SetMember(pet.MonsterAI, "m_targetCreature", null);
                SetMember(pet.MonsterAI, "m_targetPlayer", null);
                SetMember(pet.MonsterAI, "m_targetStatic", null);
                if (pet.AttackList != null) pet.AttackList.Clear();
                else if (pet.AttackContainer != null)
                {
                    Type containerType = pet.AttackContainer.GetType();
                    pet.EmptyAttackContainer = containerType.IsArray ? Array.CreateInstance(containerType.GetElementType(), 0) : null;
                    if (pet.EmptyAttackContainer != null) SetMember(pet.MonsterAI, "m_attacks", pet.EmptyAttackContainer);
                }
                SetMember(pet.MonsterAI, "m_secondaryAttack", null);
                InvokeCompatible(pet.MonsterAI, "SetAlerted", false);
                ClearMonsterTarget(pet);
                return;
            }
            // The list is refilled only when it is empty, so switching to attack mode twice does
            // not duplicate entries.
            if (pet.AttackList != null && pet.AttackEntries != null && pet.AttackList.Count == 0)
            {
                RestoreAttackFlags(pet);
                foreach (var attack in pet.AttackEntries) pet.AttackList.Add(attack);
                SetMember(pet.MonsterAI, "m_secondaryAttack", pet.SecondaryAttack);
            }
            else if (!pet.IgnoreEnemies && pet.AttackContainer != null)
            {
                RestoreAttackFlags(pet);
                SetMember(pet.MonsterAI, "m_attacks", pet.AttackContainer);
                SetMember(pet.MonsterAI, "m_secondaryAttack", pet.SecondaryAttack);
            }
        }

        /// <summary>
        /// Writes back the flag values captured when the pet was tracked, not the values at the
        /// moment ignore mode was turned on.
        /// </summary>
        private static void RestoreAttackFlags(PetRecord pet)
        {
            if (pet == null || pet.MonsterAI == null || pet.AttackFlags == null) return;
            foreach (var flag in pet.AttackFlags) SetMember(pet.MonsterAI, flag.Key, flag.Value);
        }

        /// <summary>
        /// Also resets the target network object and the alert field directly, in addition to
        /// calling SetAlerted(false).
        /// </summary>
        private static void ClearMonsterTarget(PetRecord pet)
        {
            if (pet == null || pet.MonsterAI == null) return;
            SetMember(pet.MonsterAI, "m_targetCreature", null);
            SetMember(pet.MonsterAI, "m_targetPlayer", null);
            SetMember(pet.MonsterAI, "m_targetStatic", null);
            SetMember(pet.MonsterAI, "m_targetZDO", null);
            SetMember(pet.MonsterAI, "m_alerted", false);
            InvokeCompatible(pet.MonsterAI, "SetAlerted", false);
        }

        /// <summary>
        /// Tames the creature and sets the name on the Tameable both by method and by field. When
        /// the ZDOVars.s_tamedName key exists, the name is also stored under it on the network
        /// object.
        /// </summary>
        private void ApplyName(object gameObject, object zdo, string name)
        {
            if (gameObject == null) return;
            object character = GetComponent(gameObject, FindType("Character"));
            if (character != null) InvokeCompatible(character, "SetTamed", true);
            Type tameableType = FindType("Tameable");
            object tameable = GetComponent(gameObject, tameableType);
            if (tameable != null)
            {
                InvokeCompatible(tameable, "Tame");
                InvokeCompatible(tameable, "SetName", name);
                SetMember(tameable, "m_name", name);
            }
            object nameKeyObject = GetStaticMember(FindType("ZDOVars"), "s_tamedName");
            if (nameKeyObject != null) InvokeCompatible(zdo, "Set", nameKeyObject, name);
        }

        /// <summary>
        /// Following sets the owner's game object as the AI follow target; stay passes null, which
        /// clears it.
        /// </summary>
        private void ApplyNativeFollow(PetRecord pet, bool follow)
        {
            if (pet == null || pet.MonsterAI == null) return;
            object target = null;
            if (follow)
            {
                if (pet.OwnerPlayer == null || IsDestroyed(pet.OwnerPlayer)) pet.OwnerPlayer = FindPlayerByName(pet.Owner);
                target = GetMember(pet.OwnerPlayer, "gameObject");
            }
            InvokeCompatible(pet.MonsterAI, "SetFollowTarget", target);
        }

        /// <summary>
        /// Teleports when the distance reaches the larger of TeleportDistance and FollowDistance
        /// plus 1. With the defaults the limit is max(15, 4) = 15, so a pet 20 m away is moved 1.5
        /// m along x from the owner. Both the transform and the network object position are updated
        /// so the move is not overwritten.
        /// </summary>
        private void TeleportIfTooFar(PetRecord pet, object owner)
        {
            if (pet == null || pet.GameObject == null || owner == null) return;
            object petTransform, ownerTransform;
            try
            {
                petTransform = GetMember(pet.GameObject, "transform");
                ownerTransform = GetMember(owner, "transform");
            }
            catch { return; }
            object petPos = GetPosition(petTransform);
            object ownerPos = GetPosition(ownerTransform);
            if (petPos == null || ownerPos == null) return;
            float distance = VectorDistance(petPos, ownerPos);
            if (distance < Math.Max(_teleportDistance.Value, _followDistance.Value + 1f)) return;
            object safe = OffsetPosition(ownerPos, 1.5f, 0f, 0f);
            SetMember(petTransform, "position", safe);
            InvokeCompatible(pet.Zdo, "SetPosition", safe);
        }

        /// <summary>
        /// Tries ZNetView.Destroy first and falls back to asking ZDOMan to destroy the network
        /// object; false when neither call succeeds.
        /// </summary>
        private bool DestroyNetworkPet(PetRecord pet)
        {
            object netView = GetNetView(pet.GameObject);
            if (netView != null && TryInvokeCompatible(netView, "Destroy")) return true;
            object zdoMan = GetStaticMember(FindType("ZDOMan"), "instance");
            if (zdoMan != null && TryInvokeCompatible(zdoMan, "DestroyZDO", pet.Zdo)) return true;
            return false;
        }

        private static bool IsPetZdo(object zdo)
        {
            return zdo != null && GetZdoString(zdo, MarkerKey) == "1";
        }

        /// <summary>
        /// Finds the network view through an m_nview member or through the component's game object,
        /// then tests the pet marker; used by the damage and pickup patches.
        /// </summary>
        private static bool IsPetComponent(object component)
        {
            if (component == null) return false;
            object nview = GetMember(component, "m_nview") ?? GetNetView(GetMember(component, "gameObject"));
            return IsPetZdo(GetZdo(nview));
        }

        private static object GetPetZdo(object component)
        {
            object nview = GetMember(component, "m_nview") ?? GetNetView(GetMember(component, "gameObject"));
            return GetZdo(nview);
        }

        /// <summary>
        /// Reads the food level by method or field. Values above 1 are divided by a found maximum,
        /// or by 100 when none is found, then clamped to 0..1. For 150 with a maximum of 300 the
        /// result is "Food: █████░░░░░ 50%". Without any level it derives full or empty from the
        /// status string.
        /// </summary>
        private static string FoodText(object tameable)
        {
            object raw = InvokeCompatible(tameable, "GetFoodLevel") ?? GetMember(tameable, "m_foodLevel");
            if (raw == null)
            {
                string status = Convert.ToString(InvokeCompatible(tameable, "GetStatusString"), CultureInfo.InvariantCulture) ?? "";
                bool empty = status.IndexOf("hungry", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("голод", StringComparison.OrdinalIgnoreCase) >= 0;
                return LocalText("Їжа: " + (empty ? "░░░░░░░░░░ 0%" : "██████████ 100%"), "Food: " + (empty ? "░░░░░░░░░░ 0%" : "██████████ 100%"));
            }
            float value;
            try { value = Convert.ToSingle(raw, CultureInfo.InvariantCulture); } catch { return ""; }
            if (value > 1f)
            {
                object max = GetMember(tameable, "m_foodLevelMax") ?? GetMember(tameable, "m_maxFood");
                float maxValue = 0f;
                try { maxValue = max == null ? 0f : Convert.ToSingle(max, CultureInfo.InvariantCulture); } catch { }
                value = maxValue > 0f ? value / maxValue : value / 100f;
            }
            value = Math.Max(0f, Math.Min(1f, value));
            int filled = (int)Math.Round(value * 10f);
            return "Food: " + new string('█', filled) + new string('░', 10 - filled) + " " + ((int)Math.Round(value * 100f)) + "%";
        }

        /// <summary>
        /// Returns the Ukrainian text when the selected language name contains "Ukrain", otherwise
        /// the English text.
        /// </summary>
        private static string LocalText(string ukrainian, string english)
        {
            object localization = GetStaticMember(FindType("Localization"), "instance");
            string language = Convert.ToString(GetMember(localization, "m_language"), CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(language)) language = Convert.ToString(InvokeCompatible(localization, "GetSelectedLanguage"), CultureInfo.InvariantCulture);
            return (language ?? "").IndexOf("Ukrain", StringComparison.OrdinalIgnoreCase) >= 0 ? ukrainian : english;
        }

        /// <summary>
        /// True when the right or left hand item has a food value above 0; the interact patch then
        /// lets the normal feeding interaction run.
        /// </summary>
        private static bool HasFoodInHand(object player)
        {
            if (player == null) return false;
            foreach (string name in new[] { "m_rightItem", "m_leftItem" })
            {
                object item = GetMember(player, name);
                object shared = GetMember(item, "m_shared");
                object food = GetMember(shared, "m_food");
                try { if (food != null && Convert.ToSingle(food, CultureInfo.InvariantCulture) > 0f) return true; } catch { }
            }
            return false;
        }

        /// <summary>
        /// Checks the local cache first and falls back to the network object, so peers that never
        /// tracked the pet still block its targeting and attacks.
        /// </summary>
        private static bool IsIgnoredPetAI(object ai)
        {
            if (_instance == null || ai == null) return false;
            foreach (PetRecord record in _instance._cachedPets)
            {
                if (record.MonsterAI == ai) return record.IgnoreEnemies;
            }
            object zdo = GetPetZdo(ai);
            if (IsPetZdo(zdo)) return GetZdoString(zdo, IgnoreEnemiesKey) == "1";
            return false;
        }

        /// <summary>
        /// Tries Harmony's lookup by name, then every loaded assembly; failures are cached as null
        /// and not retried.
        /// </summary>
        private static Type FindType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Type cached;
            if (TypeCache.TryGetValue(name, out cached)) return cached;
            Type type = AccessTools.TypeByName(name);
            if (type != null) { TypeCache[name] = type; return type; }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { type = assembly.GetType(name, false); }
                catch { type = null; }
                if (type != null) { TypeCache[name] = type; return type; }
            }
            TypeCache[name] = null;
            return null;
        }

        /// <summary>
        /// Looks for a static field first and then a static property, walking up the base types;
        /// null when neither exists.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            if (type == null) return null;
            FieldInfo field = FindFieldNoLog(type, name, true);
            if (field != null) return field.GetValue(null);
            PropertyInfo property = FindPropertyNoLog(type, name, true);
            return property == null ? null : property.GetValue(null, null);
        }

        /// <summary>
        /// Instance version of the lookup; a null instance, a missing member or a throwing getter
        /// all give null.
        /// </summary>
        private static object GetMember(object instance, string name)
        {
            if (instance == null) return null;
            try
            {
                FieldInfo field = FindFieldNoLog(instance.GetType(), name, false);
                if (field != null) return field.GetValue(instance);
                PropertyInfo property = FindPropertyNoLog(instance.GetType(), name, false);
                return property == null ? null : property.GetValue(instance, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true only when a field was set or a writable property accepted the value;
        /// exceptions from type mismatches are swallowed.
        /// </summary>
        private static bool SetMember(object instance, string name, object value)
        {
            if (instance == null) return false;
            try
            {
                FieldInfo field = FindFieldNoLog(instance.GetType(), name, false);
                if (field != null) { field.SetValue(instance, value); return true; }
                PropertyInfo property = FindPropertyNoLog(instance.GetType(), name, false);
                if (property != null && property.CanWrite) { property.SetValue(instance, value, null); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks the type and its base classes so private fields declared on a base class are found
        /// too.
        /// </summary>
        private static FieldInfo FindFieldNoLog(Type type, string name, bool isStatic)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, flags);
                if (field != null) return field;
            }
            return null;
        }

        private static PropertyInfo FindPropertyNoLog(Type type, string name, bool isStatic)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(name, flags);
                if (property != null) return property;
            }
            return null;
        }

        /// <summary>
        /// Uses the GetComponent(Type) overload of the game object; null when the object, the type
        /// or the call is missing.
        /// </summary>
        private static object GetComponent(object gameObject, Type componentType)
        {
            if (gameObject == null || componentType == null) return null;
            foreach (MethodInfo method in gameObject.GetType().GetMethods(AccessTools.all))
            {
                if (method.Name != "GetComponent") continue;
                ParameterInfo[] p = method.GetParameters();
                if (p.Length == 1 && p[0].ParameterType == typeof(Type))
                {
                    try { return method.Invoke(gameObject, new object[] { componentType }); }
                    catch { return null; }
                }
            }
            return null;
        }

        private static object GetNetView(object gameObject)
        {
            if (gameObject == null) return null;
            Type type = FindType("ZNetView");
            return GetComponent(gameObject, type);
        }

        /// <summary>
        /// Accepts either a network object itself, recognised by its type name, or something
        /// exposing GetZDO() or m_zdo.
        /// </summary>
        private static object GetZdo(object instance)
        {
            if (instance == null) return null;
            if (string.Equals(instance.GetType().Name, "ZDO", StringComparison.Ordinal)) return instance;
            return InvokeCompatible(instance, "GetZDO") ?? GetMember(instance, "m_zdo");
        }

        /// <summary>
        /// Calls the first overload with the same argument count whose parameters accept each
        /// non-null argument; a null argument matches any parameter. A void method also returns
        /// null, so null does not tell failure from success.
        /// </summary>
        private static object InvokeCompatible(object instance, string name, params object[] arguments)
        {
            if (instance == null) return null;
            foreach (MethodInfo method in instance.GetType().GetMethods(AccessTools.all).Where(m => m.Name == name).Where(m => m.GetParameters().Length == arguments.Length))
            {
                ParameterInfo[] p = method.GetParameters();
                bool ok = true;
                for (int i = 0; i < p.Length; i++)
                {
                    object value = arguments[i];
                    if (value != null && !p[i].ParameterType.IsInstanceOfType(value)) { ok = false; break; }
                }
                if (!ok) continue;
                try { return method.Invoke(instance, arguments); } catch { }
            }
            return null;
        }

        /// <summary>
        /// Same overload selection as InvokeCompatible but reports whether a call completed, which
        /// a void method's null result cannot show.
        /// </summary>
        private static bool TryInvokeCompatible(object instance, string name, params object[] arguments)
        {
            if (instance == null) return false;
            foreach (MethodInfo method in instance.GetType().GetMethods(AccessTools.all).Where(m => m.Name == name).Where(m => m.GetParameters().Length == arguments.Length))
            {
                ParameterInfo[] p = method.GetParameters();
                bool ok = true;
                for (int i = 0; i < p.Length; i++)
                {
                    object value = arguments[i];
                    if (value != null && !p[i].ParameterType.IsInstanceOfType(value)) { ok = false; break; }
                }
                if (!ok) continue;
                try { method.Invoke(instance, arguments); return true; } catch { }
            }
            return false;
        }

        private static object GetDefault(Type type)
        {
            if (type == null || !type.IsValueType) return null;
            try { return Activator.CreateInstance(type); } catch { return null; }
        }

        /// <summary>
        /// Tries GetString(key, "") and then GetString(key); a missing network object or value
        /// reads as "".
        /// </summary>
        private static string GetZdoString(object zdo, string key)
        {
            if (zdo == null) return "";
            object value = InvokeCompatible(zdo, "GetString", key, "") ?? InvokeCompatible(zdo, "GetString", key);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static void SetZdoString(object zdo, string key, string value)
        {
            if (zdo == null) return;
            InvokeCompatible(zdo, "Set", key, value ?? "");
        }

        /// <summary>
        /// Uses the engine object's implicit bool conversion; true only for an engine object that
        /// converts to false. Non-engine values and a missing operator count as not destroyed.
        /// </summary>
        private static bool IsDestroyed(object engineObject)
        {
            Type objectType = FindType("UnityEngine.Object");
            MethodInfo exists = objectType?.GetMethod("op_Implicit", new[] { objectType });
            return exists != null && objectType.IsInstanceOfType(engineObject) && Equals(exists.Invoke(null, new[] { engineObject }), false);
        }

        private static object GetLocalPlayer()
        {
            Type playerType = FindType("Player");
            return GetStaticMember(playerType, "m_localPlayer");
        }

        /// <summary>
        /// Checks the local player first, then all players from GetAllPlayers or a static player
        /// list; names must match exactly.
        /// </summary>
        private static object FindPlayerByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            object local = GetLocalPlayer();
            if (string.Equals(GetPlayerName(local), name, StringComparison.Ordinal)) return local;
            Type playerType = FindType("Player");
            if (playerType == null) return null;
            object players = null;
            try
            {
                MethodInfo getAll = playerType.GetMethods(AccessTools.all).FirstOrDefault(m => m.Name == "GetAllPlayers" && m.IsStatic && m.GetParameters().Length == 0);
                players = getAll?.Invoke(null, null) ?? GetStaticMember(playerType, "s_players") ?? GetStaticMember(playerType, "m_players");
            }
            catch { return null; }
            IEnumerable enumerable = players as IEnumerable;
            if (enumerable == null) return null;
            foreach (object player in enumerable)
            {
                if (string.Equals(GetPlayerName(player), name, StringComparison.Ordinal)) return player;
            }
            return null;
        }

        private static string GetPlayerName(object player)
        {
            if (player == null) return "";
            object raw = InvokeCompatible(player, "GetPlayerName") ?? GetMember(player, "m_name") ?? GetMember(player, "m_playerName");
            return raw == null ? "" : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        private static string GetLocalPlayerName()
        {
            return GetPlayerName(GetLocalPlayer());
        }

        /// <summary>
        /// False while no network instance exists, so server-only commands refuse to run.
        /// </summary>
        private static bool IsServer()
        {
            object znet = GetStaticMember(FindType("ZNet"), "instance");
            if (znet == null) return false;
            object value = InvokeCompatible(znet, "IsServer");
            return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        private static object GetPosition(object transform)
        {
            return GetMember(transform, "position");
        }

        /// <summary>
        /// Builds a new Vector3 from the position's components plus the offsets, so (10, 5, 3) with
        /// (2, 0, 0) gives (12, 5, 3). On any failure the original position is returned unchanged.
        /// </summary>
        private static object OffsetPosition(object position, float x, float y, float z)
        {
            Type vectorType = FindType("UnityEngine.Vector3");
            if (vectorType == null || position == null) return position;
            try
            {
                float px = Convert.ToSingle(GetMember(position, "x"), CultureInfo.InvariantCulture);
                float py = Convert.ToSingle(GetMember(position, "y"), CultureInfo.InvariantCulture);
                float pz = Convert.ToSingle(GetMember(position, "z"), CultureInfo.InvariantCulture);
                return vectorType.GetConstructor(new[] { typeof(float), typeof(float), typeof(float) })?.Invoke(new object[] { px + x, py + y, pz + z }) ?? position;
            }
            catch { return position; }
        }

        /// <summary>
        /// Returns float.MaxValue when the distance cannot be computed, which is above any teleport
        /// limit.
        /// </summary>
        private static float VectorDistance(object first, object second)
        {
            Type vectorType = FindType("UnityEngine.Vector3");
            if (vectorType == null) return float.MaxValue;
            MethodInfo method = vectorType.GetMethods(AccessTools.all)
                .Where(m => m.Name == "Distance")
                .Where(m => m.GetParameters().Length == 2)
                .FirstOrDefault();
            try
            {
                object value = method?.Invoke(null, new[] { first, second });
                return value == null ? float.MaxValue : Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch { return float.MaxValue; }
        }

        private static object MoveTowards(object current, object target, float distance)
        {
            Type vectorType = FindType("UnityEngine.Vector3");
            MethodInfo method = vectorType?.GetMethods(AccessTools.all)
                .Where(m => m.Name == "MoveTowards")
                .Where(m => m.GetParameters().Length == 3)
                .FirstOrDefault();
            try { return method?.Invoke(null, new[] { current, target, distance }); }
            catch { return null; }
        }

        /// <summary>
        /// Hashes even-indexed characters into hash1 and odd-indexed ones into hash2, stopping at
        /// the end or a '\0', then combines the two. A null string returns the seed 5381. Used only
        /// as the second prefab lookup key.
        /// </summary>
        private static int StableHash(string value)
        {
            int hash1 = 5381;
            int hash2 = hash1;
            if (value == null) return hash1;
            for (int i = 0; i < value.Length && value[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[i];
                if (i == value.Length - 1 || value[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }

        [HarmonyPatch]
        private static class TerminalInitPatch
        {
            /// <summary>
            /// Patches the InitTerminal overload with the fewest parameters so the command is
            /// registered whenever a terminal initialises.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                Type terminal = FindType("Terminal");
                if (terminal == null) return null;
                return terminal.GetMethods(AccessTools.all).Where(m => m.Name == "InitTerminal").OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            }

            private static void Postfix()
            {
                _instance?.TryRegisterCommand();
            }
        }

        [HarmonyPatch]
        private static class ChatInputPatch
        {
            /// <summary>
            /// Patches chat input; returning false from the prefix keeps a "/pet" line from being
            /// sent as ordinary chat.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                Type chat = FindType("Chat");
                if (chat == null) return null;
                return chat.GetMethods(AccessTools.all).Where(m => m.Name == "InputText").OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            }

            /// <summary>
            /// Handles only text starting with "/" whose first token is "pet"; other chat passes
            /// through. The input is cleared before the command is sent.
            /// </summary>
            private static bool Prefix(object __instance)
            {
                if (_instance == null) return true;
                string text = ReadChatInput(__instance)?.Trim();
                if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("/", StringComparison.Ordinal)) return true;
                List<string> tokens = Tokenize(text.Substring(1));
                if (tokens.Count == 0 || !string.Equals(tokens[0], "pet", StringComparison.OrdinalIgnoreCase)) return true;
                ClearChatInput(__instance);
                _instance.SendChatCommand(tokens);
                return false;
            }
        }

        [HarmonyPatch]
        private static class ChatRpcPatch
        {
            /// <summary>
            /// Patches the chat RPC with the fewest parameters; every peer receiving a pet command
            /// line skips showing it, and only the server executes it.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                Type chat = FindType("Chat");
                if (chat == null) return null;
                return chat.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "RPC_ChatMessage")
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
            }

            /// <summary>
            /// A parse failure lets the message through; a parsed command is swallowed even on
            /// clients. An exception is logged and the message is let through.
            /// </summary>
            private static bool Prefix(object[] __args)
            {
                try
                {
                    List<string> tokens; string requestId; string owner; object position;
                    if (!TryParseChatCommand(__args, out tokens, out requestId, out owner, out position)) return true;
                    if (_instance != null && IsServer())
                        _instance.HandleChatCommand(tokens, requestId, owner, position);
                    return false;
                }
                catch (Exception ex)
                {
                    _instance?.Logger.LogError("Chat command handling failed: " + ex);
                    return true;
                }
            }
        }

        [HarmonyPatch]
        private static class CharacterDamagePatch
        {
            private static MethodBase TargetMethod()
            {
                Type characterType = FindType("Character");
                if (characterType == null) return null;
                return characterType.GetMethods(AccessTools.all)
                    .Where(method => method.Name == "Damage")
                    .OrderBy(method => method.GetParameters().Length)
                    .FirstOrDefault();
            }

            /// <summary>
            /// Returning false skips Character.Damage, so tagged pets take no damage.
            /// </summary>
            private static bool Prefix(object __instance)
            {
                return !IsPetComponent(__instance);
            }
        }

        [HarmonyPatch]
        private static class TameableHoverPatch
        {
            /// <summary>
            /// Patches every Tameable GetHoverText overload that returns a string.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type tameableType = FindType("Tameable");
                if (tameableType == null) return new MethodBase[0];
                return tameableType.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "GetHoverText" && m.ReturnType == typeof(string))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// Appends a mode line naming the mode an interaction would switch to. The check for
            /// "mode:" or "режим:" keeps the line from being added twice when more than one hover
            /// postfix runs for the same creature.
            /// </summary>
            private static void Postfix(object __instance, ref string __result)
            {
                object zdo = GetPetZdo(__instance);
                if (!IsPetZdo(zdo)) return;
                _instance?.SetHoveredPet(__instance, zdo);
                string mode = GetZdoString(zdo, IgnoreEnemiesKey) == "1" ? LocalText("дозволити атаки", "Allow attacks") : LocalText("нікого не чіпати", "Ignore enemies");
                string petName = GetZdoString(zdo, NameKey);
                if ((__result ?? "").IndexOf("режим:", StringComparison.OrdinalIgnoreCase) >= 0 || (__result ?? "").IndexOf("mode:", StringComparison.OrdinalIgnoreCase) >= 0) return;
                __result = (__result ?? petName ?? "Pet") + "\n" + LocalText("Режим: ", "Mode: ") + mode;
            }
        }

        [HarmonyPatch]
        private static class CharacterHoverPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type characterType = FindType("Character");
                if (characterType == null) return new MethodBase[0];
                return characterType.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "GetHoverText" && m.ReturnType == typeof(string))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// Same mode line for creatures reached through Character.GetHoverText; the duplicate
            /// check is done before the hover window is refreshed.
            /// </summary>
            private static void Postfix(object __instance, ref string __result)
            {
                object zdo = GetPetZdo(__instance);
                if (!IsPetZdo(zdo) || (__result ?? "").IndexOf("режим:", StringComparison.OrdinalIgnoreCase) >= 0 || (__result ?? "").IndexOf("mode:", StringComparison.OrdinalIgnoreCase) >= 0) return;
                _instance?.SetHoveredPet(__instance, zdo);
                bool ignore = GetZdoString(zdo, IgnoreEnemiesKey) == "1";
                __result = (__result ?? GetZdoString(zdo, NameKey)) + "\n"
                    + LocalText("Режим: ", "Mode: ")
                    + (ignore ? LocalText("дозволити атаки", "Allow attacks") : LocalText("нікого не чіпати", "Ignore enemies"));
            }
        }

        [HarmonyPatch]
        private static class CharacterHoverNamePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type characterType = FindType("Character");
                if (characterType == null) return new MethodBase[0];
                return characterType.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "GetHoverName" && m.ReturnType == typeof(string))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// Adds the mode line to the hover name as well, using the same duplicate check.
            /// </summary>
            private static void Postfix(object __instance, ref string __result)
            {
                object zdo = GetPetZdo(__instance);
                if (!IsPetZdo(zdo) || (__result ?? "").IndexOf("режим:", StringComparison.OrdinalIgnoreCase) >= 0 || (__result ?? "").IndexOf("mode:", StringComparison.OrdinalIgnoreCase) >= 0) return;
                _instance?.SetHoveredPet(__instance, zdo);
                bool ignore = GetZdoString(zdo, IgnoreEnemiesKey) == "1";
                __result = (__result ?? GetZdoString(zdo, NameKey)) + "\n"
                    + LocalText("Режим: ", "Mode: ")
                    + (ignore ? LocalText("дозволити атаки", "Allow attacks") : LocalText("нікого не чіпати", "Ignore enemies"));
            }
        }

        [HarmonyPatch]
        private static class IgnorePetTargetPatch
        {
            /// <summary>
            /// Targets SetTarget and OnDamaged on both AI types, so an ignoring pet neither picks
            /// targets nor reacts to being hit.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { FindType("BaseAI"), FindType("MonsterAI") }
                    .Where(t => t != null)
                    .SelectMany(t => t.GetMethods(AccessTools.all))
                    .Where(m => (m.Name == "SetTarget" || m.Name == "OnDamaged") && (m.ReturnType == typeof(void) || m.ReturnType == typeof(bool)))
                    .Distinct()
                    .Cast<MethodBase>();
            }

            private static bool Prefix(object __instance)
            {
                return !IsIgnoredPetAI(__instance);
            }
        }

        [HarmonyPatch]
        private static class IgnorePetAttackMethodsPatch
        {
            /// <summary>
            /// Targets the attack methods on both AI types; Distinct removes inherited methods
            /// listed twice.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { FindType("BaseAI"), FindType("MonsterAI") }
                    .Where(t => t != null)
                    .SelectMany(t => t.GetMethods(AccessTools.all))
                    .Where(m => (m.Name == "Attack" || m.Name == "AttackTarget" || m.Name == "DoAttack") && (m.ReturnType == typeof(void) || m.ReturnType == typeof(bool)))
                    .Distinct()
                    .Cast<MethodBase>();
            }

            private static bool Prefix(object __instance)
            {
                return !IsIgnoredPetAI(__instance);
            }
        }

        [HarmonyPatch]
        private static class TameableInteractPatch
        {
            private static MethodBase TargetMethod()
            {
                Type tameable = FindType("Tameable");
                if (tameable == null) return null;
                return tameable.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "Interact" && m.ReturnType == typeof(bool))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
            }

            /// <summary>
            /// Lets the owner toggle attack mode by interacting without food in hand. The server
            /// flips the state directly; a client sends the opposite mode as a chat command. The
            /// original interaction is skipped and reported as handled.
            /// </summary>
            private static bool Prefix(object __instance, object[] __args, ref bool __result)
            {
                object zdo = GetPetZdo(__instance);
                if (!IsPetZdo(zdo)) return true;
                string owner = GetZdoString(zdo, OwnerKey);
                object local = GetLocalPlayer();
                if (string.IsNullOrWhiteSpace(owner) || !string.Equals(owner, GetPlayerName(local), StringComparison.Ordinal)) return true;
                if (HasFoodInHand(local)) return true;
                bool ignore = GetZdoString(zdo, IgnoreEnemiesKey) == "1";
                if (_instance != null && IsServer())
                {
                    PetRecord pet = _instance._cachedPets.FirstOrDefault(p => p.Zdo == zdo);
                    if (pet != null)
                    {
                        pet.IgnoreEnemies = !ignore;
                        SetZdoString(pet.Zdo, IgnoreEnemiesKey, pet.IgnoreEnemies ? "1" : "0");
                        _instance.ApplyIgnoreMode(pet);
                        _instance.CommandMessage("[DecorativePet] Pet aggression: " + (pet.IgnoreEnemies ? "disabled" : "enabled") + ".", false);
                    }
                }
                else
                {
                    _instance?.SendChatCommand(new List<string> { "pet", ignore ? "attack" : "ignore" });
                }
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Blocks Pickable.Interact when the component belongs to a tagged pet.
        /// </summary>
        [HarmonyPatch]
        private static class PetPickupBlockPatch
        {
            private static MethodBase TargetMethod()
            {
                Type pickable = FindType("Pickable");
                if (pickable == null) return null;
                return pickable.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "Interact" && m.ReturnType == typeof(bool))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
            }

            private static bool Prefix(object __instance)
            {
                return !IsPetComponent(__instance);
            }
        }

        /// <summary>
        /// Blocks ItemDrop.Interact when the component belongs to a tagged pet.
        /// </summary>
        [HarmonyPatch]
        private static class PetItemPickupBlockPatch
        {
            private static MethodBase TargetMethod()
            {
                Type itemDrop = FindType("ItemDrop");
                if (itemDrop == null) return null;
                return itemDrop.GetMethods(AccessTools.all)
                    .Where(m => m.Name == "Interact" && m.ReturnType == typeof(bool))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
            }

            private static bool Prefix(object __instance)
            {
                return !IsPetComponent(__instance);
            }
        }

        [HarmonyPatch]
        private static class FishPickupBlockPatch
        {
            /// <summary>
            /// Broader block over Interact, Pick and Pickup on three types, returning bool or void.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { FindType("Fish"), FindType("Pickable"), FindType("ItemDrop") }
                    .Where(t => t != null)
                    .SelectMany(t => t.GetMethods(AccessTools.all))
                    .Where(m => (m.Name == "Interact" || m.Name == "Pick" || m.Name == "Pickup") && (m.ReturnType == typeof(bool) || m.ReturnType == typeof(void)))
                    .Cast<MethodBase>()
                    .Distinct();
            }

            private static bool Prefix(object __instance)
            {
                return !IsPetComponent(__instance);
            }
        }

        [HarmonyPatch]
        private static class FishHoverPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { FindType("Fish"), FindType("ItemDrop"), FindType("Pickable") }
                    .Where(t => t != null)
                    .SelectMany(t => t.GetMethods(AccessTools.all))
                    .Where(m => (m.Name == "GetHoverText" || m.Name == "GetHoverName") && m.ReturnType == typeof(string))
                    .Cast<MethodBase>()
                    .Distinct();
            }

            /// <summary>
            /// Adds the mode line to hover text of tagged items, pickables or fish.
            /// </summary>
            private static void Postfix(object __instance, ref string __result)
            {
                object zdo = GetPetZdo(__instance);
                if (!IsPetZdo(zdo) || (__result ?? "").IndexOf("[Decorative Pet]", StringComparison.Ordinal) >= 0) return;
                bool ignore = GetZdoString(zdo, IgnoreEnemiesKey) == "1";
                __result = (__result ?? GetZdoString(zdo, NameKey)) + "\n"
                    + LocalText("Режим: ", "Mode: ")
                    + (ignore ? LocalText("дозволити атаки", "Allow attacks") : LocalText("нікого не чіпати", "Ignore enemies"));
            }
        }

        [HarmonyPatch]
        private static class FishPickupMethodPatch
        {
            /// <summary>
            /// Blocks Pickup, Pick and Take on the same three types when the object is a tagged
            /// pet.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { FindType("Fish"), FindType("Pickable"), FindType("ItemDrop") }
                    .Where(t => t != null)
                    .SelectMany(t => t.GetMethods(AccessTools.all))
                    .Where(m => (m.Name == "Pickup" || m.Name == "Pick" || m.Name == "Take") && (m.ReturnType == typeof(bool) || m.ReturnType == typeof(void)))
                    .Cast<MethodBase>()
                    .Distinct();
            }

            private static bool Prefix(object __instance)
            {
                return !IsPetComponent(__instance);
            }
        }
    }
}
