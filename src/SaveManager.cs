using System.IO;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Keeps the player's data as XML under the persistent data path, with a backup copy of the last
/// good save beside it.
/// </summary>
public class SaveManager : MonoBehaviour {

	private XmlSerializer serializer = new XmlSerializer(typeof(PlayerData));

	private string SavePath
	{
		get { return Path.Combine(Application.persistentDataPath, "playerData.xml"); }
	}

	private string BackupPath
	{
		get { return Path.Combine(Application.persistentDataPath, "playerData.backup.xml"); }
	}

	public bool DataExists()
	{
		return File.Exists(SavePath);
	}//END OF DataExists

	//write the save, then copy it over the backup, so an interrupted write leaves the backup whole
	public void SavePlayer(PlayerData data)
	{
		Directory.CreateDirectory(Application.persistentDataPath);

		using (FileStream stream = new FileStream(SavePath, FileMode.Create))
		{
			serializer.Serialize(stream, data);
		}

		File.Copy(SavePath, BackupPath, true);
	}//END OF SavePlayer

	public PlayerData LoadPlayer()
	{
		return Load(SavePath);
	}//END OF LoadPlayer

	public PlayerData LoadPlayerBackup()
	{
		return Load(BackupPath);
	}//END OF LoadPlayerBackup

	//a missing or unreadable file gives null
	private PlayerData Load(string path)
	{
		if (!File.Exists(path))
		{
			return null;
		}

		try
		{
			using (FileStream stream = new FileStream(path, FileMode.Open))
			{
				return (PlayerData)serializer.Deserialize(stream);
			}
		}
		catch (System.Exception)
		{
			return null;
		}
	}//END OF Load

	public void DeleteData()
	{
		File.Delete(SavePath);
		File.Delete(BackupPath);
	}//END OF DeleteData

}//END OF SaveManager
