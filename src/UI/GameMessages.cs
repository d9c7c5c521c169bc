/*
 * Wraps the game's message HUD, chat and console so callers can show text without checking which
 * of them exists. Every method returns quietly when the text is null or empty or its target
 * instance is missing. Failures are caught and reported only once per kind through that method's
 * own WarnOnce key, so a broken HUD cannot flood the log.
 */
using System;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.UI {
    /// <summary>
    /// Every way this mod speaks in-game, on one surface.
    ///   - Center: the message in the middle of the screen.
    ///   - TopLeft: the HUD log line at the top-left.
    ///   - ToEveryone, Chat, Console: a center message for all players, a chat line, a console line.
    /// </summary>
    public static class GameMessages {
        /// <summary>A message in the middle of the screen.</summary>
        public static void Center(string text, Sprite icon = null) {
            // Center shares Show with a zero amount; TopLeft calls the HUD itself only so it can
            // pass an amount.
            Show(MessageHud.MessageType.Center, text, icon);
        }

        /// <summary>A HUD log line at the top-left of the client's screen.</summary>
        public static void TopLeft(string text, Sprite icon = null, int amount = 0) {
            if (string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
            try { MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, amount, icon, false, true); }
            catch (Exception ex) { Log.WarnOnce("msg-tl", "Top-left message failed: " + ex.Message); }
        }

        /// <summary>A center message every player sees: MessageAll where a HUD exists, otherwise an RPC broadcast.</summary>
        public static void ToEveryone(string text) {
            if (string.IsNullOrEmpty(text)) return;
            // On a client the text is shown only locally, after a one-time warning, and is not
            // sent to anyone.
            if (!Session.IsServer) { Log.WarnOnce("msg-all", "GameMessages.ToEveryone is for the server; a client shows it only to itself."); Center(text); return; }
            // A server with a HUD uses MessageAll. A server without one falls back to the routed
            // RPC. With neither, nothing is shown.
            if (MessageHud.instance != null) {
                try { MessageHud.instance.MessageAll(MessageHud.MessageType.Center, text); }
                catch (Exception ex) { Log.WarnOnce("msg-all2", "Message to everyone failed: " + ex.Message); }
            } else if (ZRoutedRpc.instance != null) {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, text);
            }
        }

        /// <summary>A line into the chat box.</summary>
        public static void Chat(string text) {
            // The global:: prefix is needed because this class's own Chat and Console methods hide
            // the game's types of the same names.
            if (string.IsNullOrEmpty(text) || global::Chat.instance == null) return;
            try { global::Chat.instance.AddString(text); }
            catch (Exception ex) { Log.WarnOnce("msg-chat", "Chat line failed: " + ex.Message); }
        }

        /// <summary>A line into the admin console.</summary>
        public static void Console(string text) {
            if (string.IsNullOrEmpty(text) || global::Console.instance == null) return;
            try { global::Console.instance.Print(text); }
            catch (Exception ex) { Log.WarnOnce("msg-con", "Console line failed: " + ex.Message); }
        }

        private static void Show(MessageHud.MessageType type, string text, Sprite icon) {
            if (string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
            try { MessageHud.instance.ShowMessage(type, text, 0, icon, false, true); }
            catch (Exception ex) { Log.WarnOnce("msg-c", "Message failed: " + ex.Message); }
        }
    }
}
