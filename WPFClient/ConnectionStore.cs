/*
 * Keeps the saved connections as one in-memory list of ConnectionData and mirrors each change to a
 * single binary file under the common application data folder. The static instance is built when
 * the type is first used. Its constructor creates the folder if needed and loads the file, so
 * GetInstance returns a store that already holds earlier connections. AddConnection,
 * UpdateConnection and RemoveConnection change the list and then call Save, which rewrites the
 * whole file. Load reads the file back through ConnectionBinder, which limits the types the
 * formatter may create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using WPFClient.Data;

public sealed class ConnectionStore
{
    private string folderPath;

    private List<ConnectionData> connections;
    private String folderName = StringLookup.GetString(-1527870144);
    private String fileName = StringLookup.GetString(-1527870086);

    public ConnectionStore()
    {
        connections = new List<ConnectionData>();
        // The path is built by plain concatenation, so any separator must come from the looked-up
        // strings; Save and Load add fileName the same way.
        folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + folderName;
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }
        Load();
    }

    private static readonly ConnectionStore instance = new ConnectionStore();

    public static ConnectionStore GetInstance()
    {
        return instance;
    }

    public void AddConnection(Guid guid, string connectionName, string hubURL, string proxyUsername, string proxyPassword)
    {
        // A new entry starts flagged true, with empty access and refresh tokens and no token
        // expiry. Nothing checks for an existing entry with the same guid, and a duplicate makes
        // later SingleOrDefault lookups throw.
        ConnectionData item = new ConnectionData
        {
            ConnectionID = guid,
            ConnectionName = connectionName
        };
        item.SetHubURL(hubURL);
        item.SetFlag(true);
        item.SetAccessToken(String.Empty);
        item.SetAccessTokenValidTo(null);
        item.SetRefreshToken(String.Empty);
        item.SetProxyUsername(proxyUsername);
        item.SetProxyPassword(proxyPassword);
        connections.Add(item);
        Save();
    }

    public void UpdateConnection(Guid guid, string connectionName, string hubURL, bool flag, string accessToken, DateTime? accessTokenValidTo, String refreshToken, string proxyUsername, string proxyPassword)
    {
        // SingleOrDefault gives null for an unknown guid, and the setter calls then throw
        // NullReferenceException. Two entries with the same guid throw InvalidOperationException.
        var connection = connections.Where(a => a.ConnectionID == guid).SingleOrDefault();
        connection.SetAccessToken(accessToken);
        connection.SetAccessTokenValidTo(accessTokenValidTo);
        connection.ConnectionName = connectionName;
        connection.SetHubURL(hubURL);
        connection.SetRefreshToken(refreshToken);
        connection.SetFlag(flag);
        connection.SetProxyUsername(proxyUsername);
        connection.SetProxyPassword(proxyPassword);
        Save();
    }

    public void RemoveConnection(Guid guid)
    {
        var connection = connections.Where(a => a.ConnectionID == guid).SingleOrDefault();
        // For an unknown guid the lookup gives null and Remove finds nothing, but Save still
        // rewrites the unchanged list.
        connections.Remove(connection);
        Save();
    }


    private void Save()
    {
        // An IOException from the delete, open or write is caught and dropped, so the list stays
        // changed even when the file was not rewritten.
        try
        {
            // The old file is deleted first, because OpenOrCreate does not truncate.
            if (File.Exists(folderPath + fileName))
            {
                File.Delete(folderPath + fileName);
            }
            using (Stream file = File.Open(folderPath + fileName, FileMode.OpenOrCreate))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Serialize(file, connections);
            }
        }
        catch (System.IO.IOException ex)
        {

        }
    }

    private void Load()
    {

        if (File.Exists(folderPath + fileName))
        {
            using (Stream openFileStream = File.Open(folderPath + fileName, FileMode.Open))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter deserializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                deserializer.Binder = new ConnectionBinder();

                // The file must hold a List<ConnectionData>, whose entries are appended to the
                // current list. Any exception from opening, binding or casting leaves Load
                // uncaught, and at startup it also leaves the constructor.
                foreach (ConnectionData container in (List<ConnectionData>)deserializer.Deserialize(openFileStream))
                {
                    connections.Add(container);
                }
            }
        }
    }

    public List<ConnectionData> GetConnections()
    {
        return connections;
    }

    public ConnectionData FindConnection(Guid guid)
    {
        return connections.Where(a => a.ConnectionID == guid).SingleOrDefault();
    }

    private sealed class ConnectionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // With throwOnError false, an unresolvable name gives null. A null or unlisted type
            // reaches the SerializationException, which aborts the whole Deserialize call.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type != null
                && (type == typeof(List<ConnectionData>)
                    || type == typeof(ConnectionData[])
                    || type.Assembly == typeof(ConnectionData).Assembly
                    || type == typeof(Guid)
                    || type == typeof(DateTime)
                    || type == typeof(DateTime?)))
            {
                return type;
            }
            throw new SerializationException();
        }
    }
}
