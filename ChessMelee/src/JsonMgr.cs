using System.IO;
using LitJson;
using UnityEngine;

public class JsonMgr
{
    private static JsonMgr instance = new JsonMgr();
    public static JsonMgr Instance => instance;

    private JsonMgr()
    {
    }

    /// <summary>
    /// Saved data in persistentDataPath wins over the shipped file in StreamingAssets; with neither
    /// file the defaults of a new T are returned.
    /// </summary>
    public T LoadData<T>(string name, JsonType type) where T : new()
    {
        string path = Path.Combine(Application.persistentDataPath, name + ".json");
        if (!File.Exists(path))
            path = Path.Combine(Application.streamingAssetsPath, name + ".json");
        if (!File.Exists(path))
            return new T();

        string json = File.ReadAllText(path);
        if (type == JsonType.LitJson)
            return JsonMapper.ToObject<T>(json);
        return JsonUtility.FromJson<T>(json);
    }

    public void SaveData(string name, object data, JsonType type)
    {
        string json = type == JsonType.LitJson ? JsonMapper.ToJson(data) : JsonUtility.ToJson(data);
        File.WriteAllText(Path.Combine(Application.persistentDataPath, name + ".json"), json);
    }
}
