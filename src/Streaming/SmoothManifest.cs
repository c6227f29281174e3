/*
 * Reads an XML stream manifest and exposes its audio and video tracks. The constructor records the
 * file's directory and a cache key built from its size and write time. It then parses the first
 * meta element and all audio and video elements, resolving every track path against that
 * directory. Lookups find a track by its systemBitrate value or by its resolved path, and the Max
 * methods report the highest bitrate. When the file does not exist, both track lists stay empty,
 * the client manifest path is empty and FileKey is 0.
 */
namespace Streaming {
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Xml;

    internal class SmoothManifest
    {
        /// <summary>
        /// Derived from the file's length and last write time; stays 0 when the file is missing.
        /// </summary>
        private ulong fileKey;
        private VideoTrackInfo[] videoStreams;
        private AudioTrackInfo[] audioStreams;
        private string clientManifestPath;
        private string directory;

        /// <summary>
        /// Fields start out empty, so a missing file yields an object with no tracks rather than
        /// null arrays.
        /// </summary>
        public SmoothManifest(string path)
        {
            this.videoStreams = new VideoTrackInfo[0];
            this.audioStreams = new AudioTrackInfo[0];
            this.clientManifestPath = "";
            this.directory = "";
            if (File.Exists(path))
            {
                FileInfo info = new FileInfo(path);
                this.directory = info.DirectoryName;
                long length = info.Length;
                long fileTime = info.LastWriteTime.ToFileTime();
                this.FileKey = MediaCache.ComputeKey(length, fileTime);
                XmlDocument document = new XmlDocument();
                // With no resolver, the loader fetches no external DTDs or entities named in the
                // file.
                document.XmlResolver = null;
                document.Load(path);
                // A document with no nodes at all is rejected here; malformed XML has already made
                // Load throw.
                if (!document.HasChildNodes)
                {
                    throw new Exception("ism file error!");
                }
                // directory is set above before these calls because each parser combines track
                // paths with it.
                this.ParseMeta(document);
                this.ParseAudio(document);
                this.ParseVideo(document);
            }
        }

        /// <summary>
        /// Matches on Size, which holds the element's systemBitrate; the first track with an equal
        /// value wins, and null is returned if none matches.
        /// </summary>
        public AudioTrackInfo FindAudioByBitrate(long bitrate)
        {
            foreach (AudioTrackInfo track in this.audioStreams)
            {
                if (track.Size == bitrate)
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares against Url, the full path built from directory and src, ignoring case, so name
        /// must be a resolved path too; returns null if none matches.
        /// </summary>
        public AudioTrackInfo FindAudioByName(string name)
        {
            foreach (AudioTrackInfo track in this.audioStreams)
            {
                if (track.Url.ToLower() == name.ToLower())
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads only the first meta element, and only when its name attribute is
        /// clientManifestRelativePath.
        /// </summary>
        private void ParseMeta(XmlDocument document)
        {
            XmlNodeList elementsByTagName = document.GetElementsByTagName("meta");
            if (elementsByTagName.Count >= 1)
            {
                XmlElement element = (XmlElement) elementsByTagName[0];
                string attribute = element.GetAttribute("name");
                if (attribute == "clientManifestRelativePath")
                {
                    this.clientManifestPath = element.GetAttribute("content");
                    if (!string.IsNullOrEmpty(this.clientManifestPath) && ((this.clientManifestPath[0] != '/') || ((this.clientManifestPath.Length <= 1) || ((this.clientManifestPath[1] != ':') || (this.clientManifestPath[2] != '\\')))))
                    {
                        // Path.Combine returns the second part unchanged when that part is rooted,
                        // so an absolute path stays as it is, while a relative one such as
                        // client.ismc becomes the manifest's directory plus client.ismc.
                        this.clientManifestPath = Path.Combine(this.directory, this.clientManifestPath);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one VideoTrackInfo per video element in document order, replacing the empty array
        /// only when at least one element exists. systemBitrate must parse as a long, or parsing
        /// stops with an exception.
        /// </summary>
        private void ParseVideo(XmlDocument document)
        {
            XmlNodeList list = document.GetElementsByTagName("video");
            if ((list != null) && (list.Count >= 1))
            {
                this.videoStreams = new VideoTrackInfo[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    XmlNode node = list[i];
                    XmlElement element = (XmlElement) node;
                    this.videoStreams[i] = new VideoTrackInfo();
                    this.videoStreams[i].Url = Path.Combine(this.directory, element.GetAttribute("src"));
                    this.videoStreams[i].Size = long.Parse(element.GetAttribute("systemBitrate"));
                    if (node.HasChildNodes)
                    {
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            // A comment or text node between param elements is skipped.
                            XmlElement child = childNode as XmlElement;
                            // Param elements without any attributes are skipped as well.
                            if (child != null && child.Attributes.Count >= 1)
                            {
                                string name = child.Attributes["name"].Value;
                                string value = child.Attributes["value"].Value;
                                // trackID goes to Bitrate, trackName to Codec and timeScale to
                                // Offset; any other name is ignored.
                                if (name == "trackID")
                                {
                                    this.videoStreams[i].Bitrate = int.Parse(value);
                                }
                                if (name == "trackName")
                                {
                                    this.videoStreams[i].Codec = value;
                                }
                                if (name == "timeScale")
                                {
                                    this.videoStreams[i].Offset = long.Parse(value);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the audio array from the audio elements the way ParseVideo fills the video array,
        /// mapping the same param names to the same fields.
        /// </summary>
        private void ParseAudio(XmlDocument document)
        {
            XmlNodeList list = document.GetElementsByTagName("audio");
            if ((list != null) && (list.Count >= 1))
            {
                this.audioStreams = new AudioTrackInfo[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    XmlNode node = list[i];
                    XmlElement element = (XmlElement) node;
                    this.audioStreams[i] = new AudioTrackInfo();
                    this.audioStreams[i].Url = Path.Combine(this.directory, element.GetAttribute("src"));
                    this.audioStreams[i].Size = long.Parse(element.GetAttribute("systemBitrate"));
                    if (node.HasChildNodes)
                    {
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            XmlElement child = (XmlElement) childNode;
                            if (child.Attributes.Count >= 1)
                            {
                                string name = child.Attributes["name"].Value;
                                string value = child.Attributes["value"].Value;
                                if (name == "trackID")
                                {
                                    this.audioStreams[i].Bitrate = int.Parse(value);
                                }
                                if (name == "trackName")
                                {
                                    this.audioStreams[i].Codec = value;
                                }
                                if (name == "timeScale")
                                {
                                    this.audioStreams[i].Offset = long.Parse(value);
                                }
                            }
                        }
                    }
                }
            }
        }

        public ulong FileKey
        {
            get
            {
                return this.fileKey;
            }
            private set
            {
                this.fileKey = value;
            }
        }

        /// <summary>
        /// Returns the stored array itself rather than a copy.
        /// </summary>
        public AudioTrackInfo[] AudioStreams()
        {
            return this.audioStreams;
        }

        public int AudioCount()
        {
            return this.audioStreams.Length;
        }

        public int VideoCount()
        {
            return this.videoStreams.Length;
        }

        /// <summary>
        /// Largest Size among the video tracks, or 0 when there are none.
        /// </summary>
        public long MaxVideoBitrate()
        {
            long num = 0L;
            foreach (VideoTrackInfo track in this.videoStreams)
            {
                if (track.Size > num)
                {
                    num = track.Size;
                }
            }
            return num;
        }

        public VideoTrackInfo[] VideoStreams()
        {
            return this.videoStreams;
        }

        /// <summary>
        /// Largest Size among the audio tracks, or 0 when there are none.
        /// </summary>
        public long MaxAudioBitrate()
        {
            long num = 0L;
            foreach (AudioTrackInfo track in this.audioStreams)
            {
                if (track.Size > num)
                {
                    num = track.Size;
                }
            }
            return num;
        }

        /// <summary>
        /// Matches on Size, the systemBitrate value; returns the first equal track or null.
        /// </summary>
        public VideoTrackInfo FindVideoByBitrate(long bitrate)
        {
            foreach (VideoTrackInfo track in this.videoStreams)
            {
                if (track.Size == bitrate)
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive match against each track's resolved Url; returns null if none matches.
        /// </summary>
        public VideoTrackInfo FindVideoByName(string name)
        {
            foreach (VideoTrackInfo track in this.videoStreams)
            {
                if (track.Url.ToLower() == name.ToLower())
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Holds the path from the meta element, combined with the directory unless rooted, or
        /// empty when no such meta element exists.
        /// </summary>
        public string ClientManifestPath()
        {
            return this.clientManifestPath;
        }
    }
}
