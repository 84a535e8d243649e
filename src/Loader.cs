/*
 * Starts loading the scene named by scene asynchronously on Start and, each frame until it
 * finishes, mirrors its progress in the bar fill and a percentage text.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class Loader : MonoBehaviour
{
    public Image loadingBar;
    public string scene;
    public Text percentText;

    AsyncOperation async;

    void Start()
    {
        async = SceneManager.LoadSceneAsync(scene);
        StartCoroutine(Load());
    }

    IEnumerator Load()
    {
        while (!async.isDone)
        {
            // For example, progress 0.456 becomes 45.6, which n0 rounds and shows as "46%".
            percentText.text = (async.progress * 100).ToString("n0") + "%";
            loadingBar.fillAmount = async.progress;
            yield return null;
        }
    }
}
