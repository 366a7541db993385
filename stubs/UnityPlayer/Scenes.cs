// Stands in for the game's scene files (BeginScene, GameScene): creates the root objects each scene holds.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace UnityPlayer
{
    internal static class Scenes
    {
        // Every root is built inactive with its fields set, then all are activated, so Awake sees a whole scene.
        internal static void Build(string sceneName)
        {
            List<GameObject> roots = new List<GameObject>();
            switch (sceneName)
            {
                case "BeginScene":
                    roots.Add(MakeCamera());
                    roots.Add(MakeMusic());
                    roots.Add(Make("Main", typeof(Main)));
                    break;
                case "GameScene":
                    roots.Add(MakeCamera());
                    roots.Add(MakeMusic());
                    GameObject res = Make("ChessResMgr", typeof(ChessResMgr));
                    res.GetComponent<ChessResMgr>().gameAtlas = Resources.Load<SpriteAtlas>("ChessRes/Gameplay_Atlas");
                    roots.Add(res);
                    // The board is centred at (-2.5, 0); its 7.7-unit grid starts at the origin, bottom-left cell centre.
                    GameObject board = Make("Board", typeof(BoardGridDrawer));
                    board.transform.position = new Vector3(-2.5f, 0f, 0f);
                    GameObject origin = new GameObject("Origin");
                    origin.transform.SetParent(board.transform, false);
                    origin.transform.localPosition = new Vector3(-3.85f, -3.85f, 0f);
                    board.GetComponent<BoardGridDrawer>().originPosition = origin.transform;
                    roots.Add(board);
                    break;
                default:
                    Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                    return;
            }
            foreach (GameObject root in roots) root.SetActive(true);
        }

        private static GameObject Make(string name, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        private static GameObject MakeCamera()
        {
            GameObject go = Make("Main Camera", typeof(Camera));
            go.tag = "MainCamera";
            go.transform.position = new Vector3(0f, 0f, -10f);
            Camera cam = go.GetComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 5f;
            return go;
        }

        // The first AudioSource is the background music's.
        private static GameObject MakeMusic()
        {
            return Make("Music", typeof(AudioSource), typeof(Music));
        }
    }
}
