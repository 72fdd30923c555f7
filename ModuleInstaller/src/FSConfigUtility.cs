/*
 * Edits simulator XML files so an external module starts with the simulator. ActivateAutoStart and
 * DeactivateAutoStart each load a launch file, add or remove a Launch.Addon entry under the single
 * SimBase.Document root, and save back to the same path. AutoStartActivated is the lookup that
 * blocks a second entry. ActivateAutoStartFromScratch writes an empty launch document and then
 * runs normal activation on it, while createPrepar3Dv4AddonFile writes a separate add-on
 * descriptor. Expected failures are thrown as ControlledError with text meant for the user.
 */
using System;
using System.Xml;

namespace ModuleInstaller
{
    class FSConfigUtility
    {

        /// <summary>
        /// Written as the entry's Name and also used as the match key when searching, so changing
        /// it stops earlier entries from being found.
        /// </summary>
        String moduleName = "fs navigation map plugin for FSX";

        public void ActivateAutoStart(String configFile, String moduleFile, String commandLineArgs)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops Load from fetching any DTD or external entity that the file
            // refers to.
            doc.XmlResolver = null;
            doc.Load(configFile);
            // The duplicate check runs before the root check, so an already configured file
            // reports that first.
            if (AutoStartActivated(doc))
            {
                throw new ControlledError("fs navigation map plugin is already configured!");
            }

            XmlNodeList docNodes = doc.GetElementsByTagName("SimBase.Document");
            if (docNodes.Count != 1) // Basic check of the file format
            {
                throw new ControlledError("File doesn't have expected format!");
            }

            XmlNode parentNode = docNodes[0];
            // Children are added in the order Name, Disabled (text False), Path, then the optional
            // CommandLine.
            XmlElement addonTag = doc.CreateElement("Launch.Addon");
            XmlElement moduleNameTag = doc.CreateElement("Name");
            moduleNameTag.InnerText = moduleName;
            addonTag.AppendChild(moduleNameTag);
            XmlElement moduleDisabledTag = doc.CreateElement("Disabled");
            moduleDisabledTag.InnerText = "False";
            addonTag.AppendChild(moduleDisabledTag);
            XmlElement modulePathTag = doc.CreateElement("Path");
            modulePathTag.InnerText = moduleFile;
            addonTag.AppendChild(modulePathTag);
            // A null argument omits the CommandLine element, while an empty string would write an
            // empty one; both callers shown pass null.
            if (commandLineArgs != null)
            {
                XmlElement moduleCommandLineTag = doc.CreateElement("CommandLine");
                moduleCommandLineTag.InnerText = commandLineArgs;
                addonTag.AppendChild(moduleCommandLineTag);
            }

            parentNode.AppendChild(addonTag);
            doc.Save(configFile);
        }

        public void DeactivateAutoStart(String configFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configFile);

            // An entry matches when any of its child elements has text equal to moduleName, not
            // only its Name child.
            XmlNodeList addonNodes = doc.GetElementsByTagName("Launch.Addon");
            XmlNode moduleAddonNode = null;
            foreach (XmlNode node in addonNodes)
            {
                foreach (XmlNode addOnElement in node.ChildNodes)
                {
                    // The break leaves only the inner loop, so the scan goes on and the last
                    // matching entry is the one kept.
                    if (moduleName.Equals(addOnElement.InnerText))
                    {
                        moduleAddonNode = node;
                        break;
                    }
                }
            }
            if (moduleAddonNode != null)
            {
                // Removal is tried only from a single root; any other root count throws a plain
                // Exception, which the window reports with its generic message.
                XmlNodeList docNodes = doc.GetElementsByTagName("SimBase.Document");
                if (docNodes.Count != 1)
                {
                    throw new Exception("Error");
                }
                docNodes[0].RemoveChild(moduleAddonNode);
                doc.Save(configFile);
            }
            else
            {
                throw new ControlledError("fs navigation map plugin is not configured!");
            }
        }

        /// <summary>
        /// Uses the same child-text match as DeactivateAutoStart, returns at the first hit, and
        /// returns false when there is no Launch.Addon element.
        /// </summary>
        private bool AutoStartActivated(XmlDocument doc)
        {
            XmlNodeList addonNodes = doc.GetElementsByTagName("Launch.Addon");
            foreach (XmlNode addOnNode in addonNodes)
            {
                foreach (XmlNode addOnElement in addOnNode.ChildNodes)
                {
                    if (moduleName.Equals(addOnElement.InnerText))
                    {
                        return true;
                    }
                }
            }

            return false;

        }

        internal void ActivateAutoStartFromScratch(string configFile, string moduleFile)
        {
            XmlDocument doc = new XmlDocument();
            // Declaration plus a root with Type Launch and version "1,0" make a minimal launch
            // document; any file already at configFile is replaced.
            XmlDeclaration xmlDeclarationFSX = doc.CreateXmlDeclaration("1.0", "Windows-1252", null);
            doc.AppendChild(xmlDeclarationFSX);
            XmlElement docTag = doc.CreateElement("SimBase.Document");
            docTag.SetAttribute("Type", "Launch");
            docTag.SetAttribute("version", "1,0");
            doc.AppendChild(docTag);
            // Must be saved before the next call, because ActivateAutoStart reloads the file from
            // disk rather than using this in-memory document.
            doc.Save(configFile);
            ActivateAutoStart(configFile, moduleFile, null);

        }

        internal void createPrepar3Dv4AddonFile(string configFile, string moduleFile)
        {
            // Builds a standalone descriptor: root attributes, a name and description, and one
            // component with category EXE whose Path is moduleFile; an existing file is
            // overwritten.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDeclarationP3D = doc.CreateXmlDeclaration("1.0", "Windows-1252", null);
            doc.AppendChild(xmlDeclarationP3D);
            XmlElement docTag = doc.CreateElement("SimBase.Document");
            docTag.SetAttribute("Type", "AddOnXml");
            docTag.SetAttribute("version", "4,0");
            docTag.SetAttribute("id", "add-on");
            doc.AppendChild(docTag);
            XmlElement addOnNameTag = doc.CreateElement("AddOn.Name");
            addOnNameTag.InnerText = "Fs Navigation Map plugin";
            docTag.AppendChild(addOnNameTag);
            XmlElement addOnDescTag = doc.CreateElement("AddOn.Description");
            addOnDescTag.InnerText = "Fs Navigation Map plugin for Prepar3D 4";
            docTag.AppendChild(addOnDescTag);
            XmlElement addOnComponentTag = doc.CreateElement("AddOn.Component");            
            docTag.AppendChild(addOnComponentTag);
            XmlElement categoryTag = doc.CreateElement("Category");
            categoryTag.InnerText = "EXE";
            addOnComponentTag.AppendChild(categoryTag);
            XmlElement pathTag = doc.CreateElement("Path");
            pathTag.InnerText = moduleFile;
            addOnComponentTag.AppendChild(pathTag);
            doc.Save(configFile);
        }
    }


}
