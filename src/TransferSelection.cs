/*
 * Shows a modal tree of a local folder where the user assigns two-way, move or off modes to files
 * and folders. It returns the rules as a JSON list of path/mode pairs, or null when the dialog
 * closes without saving. Rule paths are relative and '/'-separated, with "" meaning the whole
 * folder. Fill builds the tree once, and Update relabels every node with its effective mode and a
 * status from Aggregate. Labels refresh on opening and every 750 ms from the caller's progress
 * dictionary, so they follow changes to it while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Web.Script.Serialization;

static class TransferSelection
{
    public static string Show(IWin32Window owner,string root,string current,Dictionary<string,string> progress)
    {
        if(!Directory.Exists(root))throw new Exception("Choose an existing local folder first.");
        var json=new JavaScriptSerializer();
        // With no saved rules the default is a single two-way rule for the root path "".
        var rules=current==null?new List<Dictionary<string,string>>{new Dictionary<string,string>{{ "path", "" },{ "mode", "two-way" }}}:json.Deserialize<List<Dictionary<string,string>>>(current);
        using(Form form=new Form())
        {
            form.Text="Choose files, folders and transfer direction";form.Size=new Size(740,630);form.StartPosition=FormStartPosition.CenterParent;
            Label help=new Label{Dock=DockStyle.Top,Height=65,Text="Check files or folders, choose a direction, then Apply to checked. A folder includes everything inside it. Select all applies to this local folder only. Close files before moving them."};
            TreeView tree=new TreeView{Dock=DockStyle.Fill,CheckBoxes=true,HideSelection=false};
            TreeNode all=new TreeNode(Path.GetFileName(root)+" (all files and folders)"){Tag=""};tree.Nodes.Add(all);int count=0;
            Fill(all,root,"",ref count);all.Expand();
            FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=100};
            ComboBox modes=new ComboBox{Width=330,DropDownStyle=ComboBoxStyle.DropDownList};modes.Items.AddRange(new[]{"Two-way sync (keep copies on both)","Move to server (remove verified local copies)","Leave untouched (do not sync)"});modes.SelectedIndex=0;
            // Only the root gets checked, so Checked returns just that node and Apply to checked
            // replaces every rule with one for "".
            Button selAll=new Button{Text="Select all",AutoSize=true};selAll.Click+=delegate{Clear(all);all.Checked=true;};
            Button clear=new Button{Text="Clear checks",AutoSize=true};clear.Click+=delegate{Clear(all);};
            Button apply=new Button{Text="Apply to checked",AutoSize=true};bool moveChanged=false;string result=null;
            apply.Click+=delegate{
                var nodes=new List<TreeNode>();Checked(all,nodes);
                if(nodes.Count==0){MessageBox.Show(form,"Check at least one file or folder.");return;}
                string mode=new[]{"two-way","move","off"}[modes.SelectedIndex];
                foreach(var node in nodes)
                {
                    // Rules at the node or below it are dropped so the new rule alone decides that
                    // subtree; for the root node this removes all rules.
                    string rel=(string)node.Tag;rules.RemoveAll(r=>r["path"]==rel||(rel=="")||r["path"].StartsWith(rel+"/",StringComparison.Ordinal));
                    rules.Add(new Dictionary<string,string>{{ "path", rel },{ "mode", mode }});
                }
                // Save selections asks for confirmation only when move was applied during this
                // dialog.
                if(mode=="move")moveChanged=true;
                Clear(all);Update(all,rules,Aggregate(progress));
            };
            Button save=new Button{Text="Save selections",AutoSize=true};
            save.Click+=delegate{if(moveChanged&&MessageBox.Show(form,"Move to server removes local copies of the items assigned that mode, including new files added inside selected folders, after upload and checksum verification. Other items follow their own settings. Close files before moving; keep a separate server backup. Save these selections?","Confirm selected moves",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;result=json.Serialize(rules);form.Close();};
            Button cancel=new Button{Text="Cancel",AutoSize=true};cancel.Click+=delegate{form.Close();};
            buttons.Controls.AddRange(new Control[]{selAll,clear,modes,apply,save,cancel});form.Controls.Add(tree);form.Controls.Add(help);form.Controls.Add(buttons);
            Update(all,rules,Aggregate(progress));
            using(Timer timer=new Timer{Interval=750})
            {
                timer.Tick+=delegate{Update(all,rules,Aggregate(progress));};
                timer.Start();
                // ShowDialog blocks until the form closes; result stays null unless Save
                // selections set it.
                form.ShowDialog(owner);
            }
            return result;
        }
    }
    static void Fill(TreeNode parent,string root,string rel,ref int count)
    {
        foreach(string full in Directory.GetFileSystemEntries(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar))))
        {
            // The counter runs across the whole recursion and also counts entries skipped below.
            if(++count>10000)throw new Exception("Choose a smaller local folder (up to 10,000 entries in the selection browser).");
            string name=Path.GetFileName(full);
            // Links are neither listed nor followed, so the walk stays inside real folders.
            if(name.StartsWith(".onestop-",StringComparison.OrdinalIgnoreCase)||name.Equals("desktop.ini",StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)continue;
            string p=rel.Length==0?name:rel+"/"+name;
            TreeNode child=new TreeNode(name){Tag=p};parent.Nodes.Add(child);
            if(Directory.Exists(full))Fill(child,root,p,ref count);
        }
    }
    static void Clear(TreeNode n){n.Checked=false;foreach(TreeNode c in n.Nodes)Clear(c);}
    /// <summary>
    /// Collects only the topmost checked nodes; the children of a checked node are not visited,
    /// since its rule covers them.
    /// </summary>
    static void Checked(TreeNode n,List<TreeNode> result){if(n.Checked)result.Add(n);else foreach(TreeNode c in n.Nodes)Checked(c,result);}
    static Dictionary<string,string> Aggregate(Dictionary<string,string> progress)
    {
        var result=new Dictionary<string,string>();
        foreach(var pair in progress)
        {
            string value=pair.Value=="error"?"! Needs attention":pair.Value=="complete"?"✓ Complete":"↻ "+pair.Value;
            string rel=pair.Key;
            // Each status is pushed up to every ancestor, ending at "". An in-progress value
            // always overwrites, and anything overwrites complete; otherwise the first value
            // stays. With a/b complete and a/c error, both a and "" end as needing attention.
            while(true){string old;if(!result.TryGetValue(rel,out old)||value.StartsWith("↻")||old.StartsWith("✓"))result[rel]=value;if(rel=="")break;int i=rel.LastIndexOf('/');rel=i<0?"":rel.Substring(0,i);}
        }
        return result;
    }
    static void Update(TreeNode n,List<Dictionary<string,string>> rules,Dictionary<string,string> progress)
    {
        // The longest matching rule path wins, with later rules winning ties, and with no match
        // the mode is off. For rules ""→two-way and "a"→move, node a/x shows Move to server.
        string rel=(string)n.Tag;string mode="off";int len=-1;foreach(var r in rules){string p=r["path"];if((p==""||rel==p||rel.StartsWith(p+"/",StringComparison.Ordinal))&&p.Length>=len){len=p.Length;mode=r["mode"];}}
        string status;if(!progress.TryGetValue(rel,out status))status="";
        string label=rel==""?"All files and folders":Path.GetFileName(rel);
        n.Text=label+"  ["+(mode=="move"?"Move to server":mode=="two-way"?"Two-way":"Untouched")+"]"+(status==""?"":"  "+status);
        foreach(TreeNode child in n.Nodes)Update(child,rules,progress);
    }
}
