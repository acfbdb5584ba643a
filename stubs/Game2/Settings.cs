// Stand-in for the game's settings menu (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SettingsMenu.Models;

namespace SettingsMenu.Models
{
    public enum SettingsItemType { Toggle, Slider, Dropdown, Button }
    public enum SettingsItemStyle { Default }
    public enum SettingsDropdownType { Custom }
    public enum ValueType { Multiplayer }

    [System.Serializable]
    public class SliderValueToTextConfig
    {
        public DecimalType decimalType;
        public float multiplier = 1f;
        public string suffix = "";
        public string ifMax = "";
        public string ifMin = "";
    }

    [System.Serializable]
    public class SliderConfig
    {
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderValueToTextConfig textConfig;
    }

    public class SettingsItem : ScriptableObject
    {
        public string label;
        public SettingsItemType itemType;
        public SettingsItemStyle style;
        public ValueType valueType;
        public bool noResetButton;
        public string sideNote;
        public SliderConfig sliderConfig;
        public SettingsDropdownType dropdownType;
        public string[] dropdownList;
        public string buttonLabel;
    }

    public class SettingsCategory : ScriptableObject
    {
        public string title;
        public string titleDecorator;
        public string description;
        public List<SettingsItem> items = new List<SettingsItem>();
        public List<SettingsItem> unusedItems = new List<SettingsItem>();
    }

    public class SettingsPage : ScriptableObject
    {
        public SettingsCategory[] categories;
    }
}

namespace SettingsMenu.Components
{
    public class SettingsBuilderBase : MonoBehaviour { }

    public class SettingsLogicBase : MonoBehaviour { }

    public class SettingsGroupInterrupt { }

    [System.Serializable]
    public class SettingsButtonEvent
    {
        public SettingsItem buttonItem;
        public UnityEvent onClickEvent;
    }

    public class SettingsPageBuilder : MonoBehaviour
    {
        const string BuiltName = "Built items";

        public List<SettingsButtonEvent> buttonEvents = new List<SettingsButtonEvent>();
        public List<SettingsGroupInterrupt> groupInterrupts = new List<SettingsGroupInterrupt>();
        public Selectable navigationButtonSelectable;

        SettingsPage page;
        Dictionary<SettingsItem, SettingsBuilderBase> itemInstances = new Dictionary<SettingsItem, SettingsBuilderBase>();

        void Start()
        {
            if (page != null) BuildPage(page);
        }

        public bool TryGetItemBuilderInstance(SettingsItem item, out SettingsBuilderBase builder)
        {
            builder = null;
            return item != null && itemInstances.TryGetValue(item, out builder) && builder != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildPage(SettingsPage settingsPage)
        {
            var old = transform.Find(BuiltName);
            if (old != null) Object.DestroyImmediate(old.gameObject);
            itemInstances = new Dictionary<SettingsItem, SettingsBuilderBase>();
            if (settingsPage == null || settingsPage.categories == null) return;
            var root = new GameObject(BuiltName);
            root.transform.SetParent(transform, false);
            foreach (var category in settingsPage.categories)
            {
                if (category == null) continue;
                var header = new GameObject(category.title ?? "Category");
                header.transform.SetParent(root.transform, false);
                header.AddComponent<TextMeshProUGUI>().text = (category.titleDecorator ?? "") + " " + (category.title ?? "") + " " + (category.titleDecorator ?? "");
                if (category.items == null) continue;
                foreach (var item in category.items)
                    if (item != null) itemInstances[item] = BuildItem(item, root.transform);
            }
        }

        SettingsBuilderBase BuildItem(SettingsItem item, Transform parent)
        {
            var row = new GameObject(item.label ?? "Item");
            row.transform.SetParent(parent, false);
            var builder = row.AddComponent<SettingsBuilderBase>();
            var label = new GameObject("Label");
            label.transform.SetParent(row.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = item.label ?? "";
            var control = new GameObject(item.itemType.ToString());
            control.transform.SetParent(row.transform, false);
            switch (item.itemType)
            {
                case SettingsItemType.Toggle:
                    control.AddComponent<Toggle>();
                    break;
                case SettingsItemType.Slider:
                    var slider = control.AddComponent<Slider>();
                    if (item.sliderConfig != null)
                    {
                        slider.minValue = item.sliderConfig.minValue;
                        slider.maxValue = item.sliderConfig.maxValue;
                        slider.wholeNumbers = item.sliderConfig.wholeNumbers;
                    }
                    break;
                case SettingsItemType.Dropdown:
                    var dropdown = control.AddComponent<TMP_Dropdown>();
                    if (item.dropdownList != null)
                        foreach (var option in item.dropdownList) dropdown.options.Add(new TMP_Dropdown.OptionData(option));
                    dropdown.RefreshShownValue();
                    break;
                case SettingsItemType.Button:
                    var button = control.AddComponent<Button>();
                    var text = new GameObject("Text");
                    text.transform.SetParent(control.transform, false);
                    text.AddComponent<TextMeshProUGUI>().text = item.buttonLabel ?? "";
                    button.onClick.AddListener(() => Clicked(item));
                    break;
            }
            return builder;
        }

        void Clicked(SettingsItem item)
        {
            if (buttonEvents == null) return;
            foreach (var e in buttonEvents)
                if (e != null && e.buttonItem == item) e.onClickEvent?.Invoke();
        }
    }

    public class SettingsMenu : MonoBehaviour
    {
        public Transform navigationRail;
        public Transform pageContainer;
        GameObject[] pageGameObjects;
        bool initialized;

        void Start()
        {
            var pages = new List<GameObject>();
            if (pageContainer != null)
                foreach (Transform t in pageContainer) pages.Add(t.gameObject);
            pageGameObjects = pages.ToArray();
            initialized = true;
        }

        public void SetActivePage(GameObject page)
        {
            if (pageGameObjects != null)
                foreach (var g in pageGameObjects)
                    if (g != null && g != page) g.SetActive(false);
            if (page != null) page.SetActive(true);
        }
    }
}
