/*
 * Shows the removal candidates as a checked list grouped by their group name, keeps a "select all"
 * box and a summary line in step with the checks, and on confirmation hands the checked items to
 * Uninstaller.Remove. Checks flow one way through UpdateSummary, which reads Selected and
 * re-derives the select-all box, the summary text and whether the remove button is enabled. The
 * shared _syncing flag stops the two check events from triggering each other. RemoveChecked runs
 * its guards in a fixed order: a running Revit process, then missing administrator rights, then a
 * Yes/No confirmation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace FenmeTix
{
 internal sealed class UninstallForm:Form
 {
  private readonly ListView _list;
  private readonly CheckBox _all;
  private readonly Button _remove;
  private readonly Label _summary;
  /// <summary>
  /// Set while checks are changed from code, so the other check handler skips its work instead of
  /// cascading.
  /// </summary>
  private bool _syncing;
  internal UninstallForm(List<RemovalItem> items)
  {
   Text="Удаление CalneRex";
   Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   StartPosition=FormStartPosition.CenterParent;
   ClientSize=new Size(760,500);
   MinimumSize=new Size(640,420);
   BackColor=Color.FromArgb(244,246,249);
   Font=new Font("Segoe UI",9.5F);
   var intro=new Label
   {
    Text="Отметьте, что удалить. Файлы плагина выбраны; данные (настройки, статистика, свои уроки, журналы) — нет.\nПеред удалением будет ещё одно подтверждение.",
    AutoSize=false,Location=new Point(16,12),Size=new Size(728,40),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,
    ForeColor=Color.FromArgb(82,88,100)
   };
   _all=new CheckBox{Text="Выделить всё",AutoSize=true,Location=new Point(18,56)};
   _list=new ListView
   {
    View=View.Details,CheckBoxes=true,FullRowSelect=true,Location=new Point(16,80),Size=new Size(728,340),
    Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,ShowItemToolTips=true
   };
   _list.Columns.Add("Файл или папка",600);
   _list.Columns.Add("Размер",100,HorizontalAlignment.Right);
   // Distinct keeps each group name once, in first-seen order. Rows find their group again by
   // comparing Header to the name.
   foreach(string group in items.Select(i=>i.Group).Distinct())_list.Groups.Add(new ListViewGroup(group,group));
   foreach(RemovalItem item in items)
   {
    var row=new ListViewItem(new[]{item.Path+(item.IsDirectory?"\\  (папка целиком)":""),Uninstaller.Size(item.Size)})
    {
     Checked=item.Checked,Tag=item,ToolTipText=item.Path,Group=_list.Groups.Cast<ListViewGroup>().First(g=>g.Header==item.Group)
    };
    if(item.IsDirectory)row.ForeColor=Color.FromArgb(155,80,0);
    _list.Items.Add(row);
   }
   _summary=new Label{AutoSize=false,Location=new Point(16,432),Size=new Size(400,40),Anchor=AnchorStyles.Bottom|AnchorStyles.Left,ForeColor=Color.FromArgb(82,88,100)};
   _remove=new Button
   {
    Text="Удалить выбранное",BackColor=Color.FromArgb(214,48,49),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,
    Size=new Size(170,38),Location=new Point(434,440),Anchor=AnchorStyles.Bottom|AnchorStyles.Right
   };
   _remove.FlatAppearance.BorderSize=0;
   var close=new Button
   {
    Text="Отмена",BackColor=Color.White,FlatStyle=FlatStyle.Flat,Size=new Size(130,38),Location=new Point(614,440),
    Anchor=AnchorStyles.Bottom|AnchorStyles.Right,DialogResult=DialogResult.Cancel
   };
   close.FlatAppearance.BorderColor=Color.FromArgb(205,210,217);
   CancelButton=close;
   Controls.AddRange(new Control[]{intro,_all,_list,_summary,_remove,close});
   _all.CheckedChanged+=(s,e)=>
   {
    // Without the guard, UpdateSummary ticking or clearing this box would fire this handler and
    // overwrite every row. With it, one row unchecked out of five only clears the box.
    if(_syncing)return;_syncing=true;foreach(ListViewItem r in _list.Items)r.Checked=_all.Checked;_syncing=false;UpdateSummary();
   };
   _list.ItemChecked+=(s,e)=>{if(!_syncing)UpdateSummary();};
   _remove.Click+=(s,e)=>RemoveChecked();
   UpdateSummary();
  }
  /// <summary>
  /// Rebuilt from the row tags on each read, so it always matches the checks currently on screen.
  /// </summary>
  internal List<RemovalItem>Selected=>_list.CheckedItems.Cast<ListViewItem>().Select(r=>(RemovalItem)r.Tag).ToList();
  private void UpdateSummary()
  {
   List<RemovalItem> selected=Selected;
   // With 4 of 4 rows checked the box is ticked. An empty list never ticks it, because of the
   // count > 0 test.
   _syncing=true;_all.Checked=selected.Count==_list.Items.Count && _list.Items.Count>0;_syncing=false;
   _summary.Text=selected.Count==0
    ? "Ничего не выбрано."
    : "Выбрано: "+selected.Count+", "+Uninstaller.Size(selected.Sum(i=>i.Size))
     +(selected.Any(i=>i.IsDirectory)?"\nВместе с данными: восстановить их будет нельзя.":"");
   _remove.Enabled=selected.Count>0;
  }
  private void RemoveChecked()
  {
   List<RemovalItem> selected=Selected;
   if(selected.Count==0)return;
   // Any process named Revit blocks removal before anything is deleted.
   if(Process.GetProcessesByName("Revit").Length>0)
   {
    MessageBox.Show(this,"Закройте все экземпляры Revit: файлы плагина заняты, пока он запущен.",
     Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
    return;
   }
   if(selected.Any(i=>i.NeedsAdministrator)&&!InstallerForm.IsAdministrator())
   {
    MessageBox.Show(this,
     "Выбраны файлы из ProgramData — для их удаления нужны права администратора.\n"+
     "Установщик перезапустится с запросом Windows, и список откроется снова.",
     Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
    // On a modal form, setting DialogResult closes it. Retry lets the caller tell this case apart
    // from OK and Cancel.
    DialogResult=DialogResult.Retry;
    return;
   }
   string message="Удалить выбранное ("+selected.Count+")?"
    +(selected.Any(i=>i.IsDirectory)?"\n\nВместе с папками данных: настройки, статистика и свои уроки будут потеряны.":"");
   // Button2 makes No the default, so pressing Enter does not delete.
   if(MessageBox.Show(this,message,Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
   List<string> result=Uninstaller.Remove(selected);
   // Remove returns one entry per failure, so 5 selected with 2 failures reports 3 deleted. At
   // most the first 12 failures are listed.
   MessageBox.Show(this,result.Count==0?"Удалено: "+selected.Count+"."
    :"Удалено: "+(selected.Count-result.Count)+". Не удалось:\n"+string.Join("\n",result.Take(12)),
    Text,MessageBoxButtons.OK,result.Count==0?MessageBoxIcon.Information:MessageBoxIcon.Warning);
   // OK is returned after any attempt, even a partly failed one.
   DialogResult=DialogResult.OK;
  }
 }
}
