/*
 * Loads PopperVRSettings.json from the executable's folder when the scene starts and copies the
 * lights level, the walk-around flag and the room name into the menu controls. SaveSettings writes
 * the changed values back into the same parsed tree, keeping a .bak copy of the previous file, so
 * keys it does not touch are written out again.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using SimpleJSON;
using UnityEngine.UI;
public class mySettings : MonoBehaviour
{
    JSONNode settingsJSON;
    JSONArray displayData;
    string myExeDir;
    public Slider lightSlider;
    public Toggle walkAround;
    public Text curRoomNameLabel;

    public dropDownChangeRoom changeRoom; //current selector
    /// <summary>
    /// Shown room name without the folder or the extension.
    /// </summary>
    public string curRoomMenuName; //updated by it and also from loading on start

    public Button ExitGamebut;

    // Start is called before the first frame update
    void Start()
    {
        myExeDir = System.IO.Path.GetDirectoryName(Application.dataPath) + "/";
        using (StreamReader file = new StreamReader(myExeDir + "PopperVRSettings.json"))
        {
            string jsonData = file.ReadToEnd();
            settingsJSON = JSON.Parse(jsonData);
            displayData = settingsJSON["displaySetup"].AsArray;
        }

        lightSlider.value = settingsJSON["lights"].AsInt;
        walkAround.isOn = settingsJSON["movement"].AsInt == 1;

        // Drops the first seven characters and the extension. For example, "models/VR_TEST.glb"
        // becomes "VR_TEST".
        curRoomMenuName = Path.ChangeExtension(settingsJSON["ModelRoom"].Value.Remove(0,7),null);
        setRoomName(curRoomMenuName);
    }

    // Update is called once per frame
    void Update()
    {
      
    }
    public void setRoomName(string rName)
	{
        curRoomMenuName = rName;
        curRoomNameLabel.text = curRoomMenuName;
	}

    public void onToggle(bool isShowing)
	{
		if (isShowing)
		{
            // The exit button is visible only while a game launch, run or stop is in progress.
            ExitGamebut.gameObject.SetActive(GameObject.Find("PopperInterface").GetComponent<PopInterfaceObj>().GameIsRunningState > 0);
		}
	}

    public void SaveSettings()
    {
        Debug.Log("hey we're saving!!");
        // The cast truncates the slider value, so 3.7 is stored as 3.
        settingsJSON["lights"].AsInt = (int)lightSlider.value;

        // The stored room is whatever LoadConfig last loaded, not the label shown in the menu.
        settingsJSON["ModelRoom"] = GameObject.Find("Loading").GetComponent<LoadConfig>().curRoomFileName; 
        if (walkAround.isOn)
        {
            settingsJSON["movement"].AsInt = 1;
        } else {
            settingsJSON["movement"].AsInt = 0;
        }
        //just saving what we change.. but this will strip any comments
        File.Copy(myExeDir + "PopperVRSettings.json", myExeDir + "PopperVRSettings.bak", true);

        // Turning Inline off on both nodes, together with ToString(1), writes the file indented
        // over several lines.
        settingsJSON.Inline = false;
        displayData.Inline = false;
        File.WriteAllText(myExeDir + "PopperVRSettings.json", settingsJSON.ToString(1));
    }

}
