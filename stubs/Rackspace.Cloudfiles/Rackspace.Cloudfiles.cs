// Stand-in for Rackspace's csharp-cloudfiles library and the Cloud Files service behind it.
// Only the members that N1Attacher calls are here. The service's storage is the folder named by
// the environment variable CLOUDFILES_STORE: one subfolder per container, one file per object.
// Replace this assembly with the real library's DLL to work against Cloud Files.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rackspace.Cloudfiles
{
    public class UserCredentials
    {
        public UserCredentials(string username, string apiKey)
        {
            Username = username;
        }

        internal string Username { get; private set; }
    }

    public interface Client
    {
    }

    public class CF_Client : Client
    {
    }

    public interface Connection
    {
        void Authenticate();
    }

    public class CF_Connection : Connection
    {
        private readonly UserCredentials _credentials;

        public CF_Connection(UserCredentials credentials, Client client)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// The folder that holds the containers, known once Authenticate has succeeded.
        /// The sign-in is a plain stand-in: it checks no key.
        /// </summary>
        internal string StorePath { get; private set; }

        public void Authenticate()
        {
            string sStore = Environment.GetEnvironmentVariable("CLOUDFILES_STORE");
            if (string.IsNullOrEmpty(sStore) || !Directory.Exists(sStore))
                throw new UnauthorizedAccessException("Authentication of '" + _credentials.Username
                    + "' failed: CLOUDFILES_STORE does not name an existing folder");
            StorePath = sStore;
        }
    }

    public class CF_Container
    {
        private readonly string _sName;
        private readonly string _sPath;

        public CF_Container(Connection connection, Client client, string containerName)
        {
            string sStore = ((CF_Connection)connection).StorePath;
            if (string.IsNullOrEmpty(containerName))
                throw new ArgumentException("Container name is empty");
            _sName = containerName;
            _sPath = Path.Combine(sStore, containerName);
        }

        private string ContainerPath()
        {
            if (!Directory.Exists(_sPath))
                throw new DirectoryNotFoundException("Container '" + _sName + "' does not exist");
            return _sPath;
        }

        internal string ObjectPath(string objectName)
        {
            string sContainerPath = ContainerPath();
            if (string.IsNullOrEmpty(objectName))
                throw new ArgumentException("Object name is empty");
            return Path.Combine(sContainerPath, objectName);
        }

        internal string ExistingObjectPath(string objectName)
        {
            string sPath = ObjectPath(objectName);
            if (!File.Exists(sPath))
                throw new FileNotFoundException("Object '" + objectName + "' does not exist in container '" + _sName + "'");
            return sPath;
        }

        public void DeleteObject(string objectName)
        {
            File.Delete(ExistingObjectPath(objectName));
        }

        /// <summary>
        /// One dictionary per object, in name order, with the object's name under the key "name".
        /// </summary>
        public List<Dictionary<string, string>> GetObjectList(bool fullListing)
        {
            string[] asFiles = Directory.GetFiles(ContainerPath());
            Array.Sort(asFiles, StringComparer.Ordinal);
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            foreach (string sFile in asFiles)
            {
                list.Add(new Dictionary<string, string> { { "name", Path.GetFileName(sFile) } });
            }
            return list;
        }
    }

    public class CF_Object
    {
        private readonly CF_Container _container;
        private readonly string _sName;

        public CF_Object(Connection connection, CF_Container container, Client client, string objectName)
        {
            _container = container;
            _sName = objectName;
        }

        public void WriteFromFile(string localPath)
        {
            File.Copy(localPath, _container.ObjectPath(_sName), true);
        }

        public void SaveToFile(string localPath, bool overwrite)
        {
            File.Copy(_container.ExistingObjectPath(_sName), localPath, overwrite);
        }
    }
}
