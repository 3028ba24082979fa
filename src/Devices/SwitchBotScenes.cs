/*
 * Exposes the scene list as press buttons. The index a button reports selects the scene id and
 * name from the list copied at construction, and the owner is asked to run that scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    // SwitchBot scenes as a List-Buttons multi.
    public class SwitchBotScenes : SOLNOTECListButtonsDevice
    {
        private readonly List<KeyValuePair<string, string>> list;   // sceneId → name, listed order
        public SOLNOTECSwitchBot Owner { get; private set; }

        public SwitchBotScenes(SOLNOTECSwitchBot owner, List<KeyValuePair<string, string>> scenes)
        {
            Owner = owner;
            // Copied, so later changes to the caller's list cannot shift the indexes.
            list = scenes.ToList();
            usePress = true;
            ID = "scenes";
            Name = "Scenes";
            Model = "Scenes";
            Manufacturer = SOLNOTECSwitchBot.Manufacturer;
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("scenes[{0}; available={1}]", list.Count, isAvailable);
        }

        public List<string> Names()
        {
            onConsole?.Invoke("scenes: Names");
            return list.Select(scene => scene.Value).ToList();
        }

        /// <summary>
        /// Only availability changes here; the scenes passed in do not replace the list kept from
        /// the constructor.
        /// </summary>
        public void apply(List<KeyValuePair<string, string>> scenes)
        {
            onConsole?.Invoke(string.Format("scenes: apply {0} scene(s)", scenes.Count));
            isAvailable = true;
        }

        public override void setPress(int index, string[] values)
        {
            onConsole?.Invoke(string.Format("scenes: press index {0}", index));
            // Out-of-range indexes are ignored, which includes any press while the list is empty.
            if (index < 0 || index >= list.Count) return;
            Owner.executeScene(list[index].Key, Names()[index]);
        }
    }
}
