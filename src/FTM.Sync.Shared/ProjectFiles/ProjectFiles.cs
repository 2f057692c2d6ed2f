using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using FTM.Sync.Data;
using Sync.ATM3.JSON;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// The kinds of project file. All of them are written as one XML form of FTM.Sync.Data.Project.
    /// </summary>
    public enum SchemaType
    {
        Aurora,
        API3,
        ProjectPackage,
        Incremental
    }

    /// <summary>
    /// What a reader or writer works on: the file, and the project or online tree it holds.
    /// </summary>
    public interface IProvideData
    {
        string FileName { get; }
        Project Project { get; }
        API3DownloadTreeResponse Response { get; }
    }

    public class ProvideData : IProvideData
    {
        public string FileName { get; set; }
        public Project Project { get; set; }
        public API3DownloadTreeResponse Response { get; set; }
    }

    /// <summary>
    /// A project file given by name only, as a writer's output is checked.
    /// </summary>
    public class API2ProvideData : ProvideData
    {
        public API2ProvideData(string fileName)
        {
            FileName = fileName;
        }
    }

    public static class ProvideDataCreator
    {
        public static IProvideData Create(Project project, string fileName)
        {
            return new ProvideData { Project = project, FileName = fileName };
        }

        public static IProvideData Create(string fileName)
        {
            return new ProvideData { FileName = fileName };
        }

        public static IProvideData Create(API3DownloadTreeResponse response)
        {
            return new ProvideData { Response = response };
        }
    }

    public interface ITreesDataWriter
    {
        void WriteData(IProvideData data);
        void Validate(IProvideData data);
    }

    public interface ITreesDataReader
    {
        void Validate(IProvideData data);
        Project ReadProject(IProvideData data);
    }

    public static class DataWriterCreator
    {
        /// <param name="validate">Read the file back after writing and throw if it is not a project.</param>
        public static ITreesDataWriter Create(SchemaType type, bool validate = false)
        {
            return new XmlProjectFile { ValidateOnWrite = validate };
        }
    }

    public static class DataReaderCreator
    {
        public static ITreesDataReader Create()
        {
            return new XmlProjectFile();
        }
    }

    /// <summary>
    /// Reads the project file the service sends back after an upload, which holds the uploaded
    /// items with their online ids.
    /// </summary>
    public class MappingDataReader
    {
        public void Validate(string fileName)
        {
            XmlProjectFile.Read(fileName);
        }

        public Project ReadMappings(string fileName)
        {
            return XmlProjectFile.Read(fileName);
        }
    }

    /// <summary>
    /// Writes a project to its file as XML and reads it back whole.
    /// </summary>
    public class XmlProjectFile : ITreesDataWriter, ITreesDataReader
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Project));

        public bool ValidateOnWrite { get; set; }

        public void WriteData(IProvideData data)
        {
            if (data?.Project == null || string.IsNullOrEmpty(data.FileName))
            {
                throw new ArgumentException("A project and a file name are needed.", nameof(data));
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(data.FileName));
            Directory.CreateDirectory(folder);
            using (var writer = XmlWriter.Create(data.FileName, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
            {
                Serializer.Serialize(writer, data.Project);
            }
            if (ValidateOnWrite)
            {
                Validate(data);
            }
        }

        public void Validate(IProvideData data)
        {
            Read(data?.FileName);
        }

        public Project ReadProject(IProvideData data)
        {
            return Read(data?.FileName);
        }

        /// <summary>
        /// Throws InvalidDataException when the file does not hold a project.
        /// </summary>
        public static Project Read(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new FileNotFoundException("Project file not found.", fileName);
            }
            try
            {
                using (var reader = XmlReader.Create(fileName))
                {
                    if (!Serializer.CanDeserialize(reader))
                    {
                        throw new InvalidDataException("The file is not a project: " + fileName);
                    }
                    return (Project)Serializer.Deserialize(reader);
                }
            }
            catch (Exception e) when (e is XmlException || e is InvalidOperationException)
            {
                throw new InvalidDataException("The file is not a valid project: " + fileName, e);
            }
        }
    }
}
