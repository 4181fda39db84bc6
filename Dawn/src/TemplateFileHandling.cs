/*
 * Finds workflow template files in a per-user folder and a machine-wide folder and merges them
 * into one list sorted by file name. GetDescription reads a template's description text from its
 * XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Dawn
    {
    public static class TemplateFileHandling
        {
        private const string partialFolderPath = @"Ixsalin\Dawn\Templates";
        public static readonly string userTemplateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), partialFolderPath);
        public static readonly string commonTemplateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), partialFolderPath);

        /// <summary>
        /// Build the sorted lists of the paths and names of all the template files. Template files in the user folder mask those with
        /// the same name in the common folder.
        /// </summary>
        public static void GetTemplateLists(out List<string> filePathList, out List<string> fileNameList)
            {
            filePathList = new List<string>();

            // Directory.GetFiles throws if either folder does not exist, and returns files of any
            // extension.
            List<string> userFilePathList = new List<string>(Directory.GetFiles(userTemplateFolder));
            List<string> commonFilePathList = new List<string>(Directory.GetFiles(commonTemplateFolder));

            foreach (string path in userFilePathList)
                {
                filePathList.Add(path);
                }

            foreach (string path in commonFilePathList)
                {
                string fileName = Path.GetFileNameWithoutExtension(path);
                // Names are compared without extension and ignoring case, so a user file named
                // Blur hides a common file named BLUR.
                if (!FilePathListContainsFileName(userFilePathList, fileName))
                    filePathList.Add(path);
                }

            // Sorted by file name only, ignoring case, so the folder part does not affect the
            // order.
            filePathList.Sort(CompareFilePathStrings);

            fileNameList = new List<string>();
            foreach (string path in filePathList)
                {
                fileNameList.Add(Path.GetFileNameWithoutExtension(path));
                }
            }


        public static bool FilePathListContainsFileName(List<string> filePathList, string fileName)
            {
            foreach (string filePath in filePathList)
                {
                if (string.Compare(Path.GetFileNameWithoutExtension(filePath), fileName, true) == 0)
                    return true;
                }

            return false;
            }


        private static int CompareFilePathStrings(string filePath1, string filePath2)
            {
            string fileName1 = Path.GetFileNameWithoutExtension(filePath1);
            string fileName2 = Path.GetFileNameWithoutExtension(filePath2);
            return string.Compare(fileName1, fileName2, true);
            }


        /// <summary>
        /// Loads the whole XML file and returns the text of the first description element found
        /// anywhere under the root. If there is none, descriptions[0] is null and the InnerText
        /// access throws.
        /// </summary>
        public static string GetDescription(string filePath)
            {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            XmlElement rootNode = doc.DocumentElement;

            XmlNodeList descriptions = rootNode.GetElementsByTagName("description");
            string description = descriptions[0].InnerText;
            return description;
            }
        }
    }
