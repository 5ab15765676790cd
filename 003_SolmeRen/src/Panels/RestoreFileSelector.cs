/*
 * Shows the restore file list as a checkable folder tree and turns the user's ticks into include
 * calls on RestoreFilesList. The constructor loads every path once and builds the top levels of
 * the tree. Deeper folders get a hidden "TEMP" placeholder child so they can be expanded, and
 * BeforeExpand swaps that placeholder for real children. AfterCheck keeps the Folders and Files
 * lists in sync with the check boxes. Ok applies those lists and deletes what is left out, while
 * Cancel only closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using SOLROTIA.Database.Restore.List;
using SOLROTIA.Logging;


namespace SolmeRen.Panels
{
  public partial class RestoreFileSelector : Form
  {
    /// <summary>
    /// Full path list, loaded once and reused each time a lazy folder is expanded; it is set to
    /// null when the form closes.
    /// </summary>
    List<string> paths;

    public List<string> Folders = new List<string>();
    public List<string> Files = new List<string>();
    /// <summary>
    /// Stays false on Cancel, so callers can tell whether the selection was applied.
    /// </summary>
    public bool ContinueOn = false;

    public RestoreFileSelector()
    {
      InitializeComponent();

      treeView1.PathSeparator = "\\";

      treeView1.BeforeExpand += new TreeViewCancelEventHandler(PopulateIfNeededHandler);

      treeView1.AfterCheck += new TreeViewEventHandler(CheckedHandler);
      treeView1.CheckBoxes = true;

      // Image order matters: index 0 marks folders and 1 marks files, both when nodes are created
      // and in CheckedHandler.
      ImageList imgList = new ImageList();
      try
      {
        imgList.Images.Add((System.Drawing.Image)SolmeRen.Properties.Resources.folder);
        imgList.Images.Add((System.Drawing.Image)SolmeRen.Properties.Resources.file);
        treeView1.ImageList = imgList;
        treeView1.ImageIndex = 0;
      }
      catch
      {
        ;
      }

      paths = RestoreFilesList.GetAllPaths();
      PopulateTreeView(treeView1, paths, '\\', 4);
    }



    /// <summary>
    /// startingPath must be an existing node key ending in the separator, or Find(...)[0] throws.
    /// </summary>
    static void PopulateTreeViewNode(System.Windows.Forms.TreeView treeView, IEnumerable<string> paths, char pathSeparator, string startingPath)
    {
      var test = treeView.Nodes.Find(startingPath, true)[0];

      TreeNode lastNode = treeView.Nodes.Find(startingPath,true)[0];
      string thisNodeName;
      bool foundDir = false;
      int count = 0;
      foreach (string aPath in paths)
      {
        if(aPath.StartsWith(startingPath))
        {
          if(count++ % 1000 == 0)
            LANVADEXLogger.Debug(LogKey.ALBUM, count.ToString()+"Files Scanned ");
          foundDir = true;
          thisNodeName = startingPath;
          int currentDepth = 0;
          char[] pathSepChar = new char[] { pathSeparator };
          // Only the first segment after startingPath is used, so a single expand adds one level
          // of children.
          foreach (string subPathAgg in aPath.Substring(startingPath.Length, aPath.Length - startingPath.Length).Split(pathSepChar))
          {
            currentDepth++;
            if (currentDepth > 1)
              break;
            thisNodeName += subPathAgg;
            if (thisNodeName.Length != aPath.Length)
              thisNodeName += pathSeparator;

            TreeNode[] nodes = lastNode.Nodes.Find(thisNodeName, false);
            if (nodes.Length == 0)
            {
              if (thisNodeName.Length == aPath.Length)
                lastNode.Nodes.Add(thisNodeName, subPathAgg, 1);
              else
              {
                TreeNode treeNode = lastNode.Nodes.Add(thisNodeName, subPathAgg, 0);
                // Key is folder key plus separator plus "TEMP", which is what
                // PopulateIfNeededHandler looks for.
                treeNode.Nodes.Add(thisNodeName + pathSeparator + "TEMP", string.Empty);

              }

            }
          }
        }
        else
        {
          // Stops at the first non-matching path after a match, so paths under one folder must sit
          // next to each other in the list.
          if (foundDir)
            return;
        }
      }
    }

    static void PopulateTreeView(System.Windows.Forms.TreeView treeView, IEnumerable<string> paths, char pathSeparator, int displayDepth)
    {
      TreeNode lastNode = null;
      string thisNodeName;
      int count = 0;
      string firstSplit = "NA";

      foreach (string aPath in paths)
      {
        // A change in the first two characters (for example the drive) starts a new root node.
        if (!aPath.StartsWith(firstSplit))
        {
          firstSplit = aPath.Substring(0, 2);
          lastNode = null;
        }
        count++;
        thisNodeName = string.Empty;
        int currentDepth = 0;
        foreach (string subPathAgg in aPath.Split(pathSeparator))
        {
          currentDepth++;
          // With displayDepth 4, "C:\a\b\c\d.txt" gives the nodes "C:\", "C:\a\", "C:\a\b\" and
          // "C:\a\b\c\", then the placeholder "C:\a\b\c\\TEMP".
          if (currentDepth > displayDepth)
          {
            if (lastNode != null)
            {
              if (!lastNode.Nodes.ContainsKey(thisNodeName + pathSeparator + "TEMP"))
                lastNode = lastNode.Nodes.Add(thisNodeName + pathSeparator + "TEMP", string.Empty);
            }
            break;
          }
          thisNodeName += subPathAgg;
          if (thisNodeName.Length != aPath.Length)
            thisNodeName += pathSeparator;
          // Searches the whole tree so that shared prefixes reuse their existing node.
          TreeNode[] nodes = treeView.Nodes.Find(thisNodeName, true);
          if (nodes.Length == 0)
          {
            if (lastNode == null)
            {
              lastNode = treeView.Nodes.Add(thisNodeName, subPathAgg, thisNodeName.Length == aPath.Length ? 1 : 0);
            }
            else
            {
              lastNode = lastNode.Nodes.Add(thisNodeName, subPathAgg, thisNodeName.Length == aPath.Length ? 1 : 0);
            }
          }
          else
          {
            lastNode = nodes[0];
          }

        }
      }
    }

    void PopulateIfNeededHandler(object sender, TreeViewCancelEventArgs e)
    {
      // Runs only on the first expand, because the placeholder is removed before the children are
      // filled in.
      if (e.Node.Nodes.ContainsKey(e.Node.Name+@"\TEMP"))
      {
        e.Node.Nodes.Find(e.Node.Name + @"\TEMP", false)[0].Remove();
        PopulateTreeViewNode(treeView1, paths, '\\', e.Node.Name);
      }
    }
    void CheckedHandler(object sender, TreeViewEventArgs e)
    {
      // ImageIndex 0 means folder; any other index counts as a file.
      if (e.Node.ImageIndex == 0)
        if (e.Node.Checked)
          Folders.Add(e.Node.Name);
        else
          Folders.Remove(e.Node.Name);
      else
        if (e.Node.Checked)
        Files.Add(e.Node.Name);
      else
          Files.Remove(e.Node.Name);
    }

    private void Ok_Click(object sender, EventArgs e)
    {
      Ok.Enabled = false;
      Cancel.Enabled = false;
      ContinueOn = true;
      paths = null;
      // Files and folders are included before DeleteExcluded runs, so the ticked items are kept.
      if (Files.Count > 0)
        RestoreFilesList.IncludeFiles(Files);
      if (Folders.Count > 0)
        RestoreFilesList.IncludeFolders(Folders);
      RestoreFilesList.DeleteExcluded();
      Close();
    }

    private void Cancel_Click(object sender, EventArgs e)
    {
      paths = null;
      Close();
    }

  }
}
