/*
 * Reads and restores multiple selection on a ListBox. On Windows it uses window messages;
 * elsewhere, or before the handle exists, it uses the managed SelectedIndices and SetSelected.
 * Both setters batch their changes inside BeginUpdate/EndUpdate and put TopIndex back, so the list
 * keeps its scroll position.
 */
using System.Runtime.InteropServices;
namespace FindOrbGui;
// ListBox's default multiple-selection notification is not guaranteed to agree with
// SelectedIndices after individual, paged selection. These messages avoid that skew; outside
// Windows they do not exist and the managed selection is used.
internal class ObservationList:ListBox {
[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern nint SendMessage(nint window,int message,nint wParam,nint lParam);
[DllImport("user32.dll",CharSet=CharSet.Unicode,EntryPoint="SendMessageW")]private static extern nint ReadSelection(nint window,int message,nint count,[Out]int[] indexes);
public int[] SelectedObservationIndexes(){
if(!IsHandleCreated||!OperatingSystem.IsWindows())return SelectedIndices.Cast<int>().ToArray();
var count=(int)SendMessage(Handle,0x190,IntPtr.Zero,IntPtr.Zero);
if(count<=0)return Array.Empty<int>();
var read=new int[count];
var actual=(int)ReadSelection(Handle,0x191,new IntPtr(count),read);
// If fewer indexes come back than were counted, only the filled prefix is returned. For a count of
// 5 and an actual of 3, that is the first three entries; a negative result gives an empty array.
return actual==count?read:read.Take(Math.Max(0,actual)).ToArray();}
public void SelectEveryObservation(){if(Items.Count==0)return;
var top=TopIndex;
BeginUpdate();
try{if(!OperatingSystem.IsWindows()){for(int i=0;i<Items.Count;i++)SetSelected(i,true);TopIndex=top;return;}SendMessage(Handle,0x185,new IntPtr(1),new IntPtr(-1));var select=Message.Create(Handle,0x2111,new IntPtr(0x10000),Handle);WndProc(ref select);TopIndex=top;}finally{EndUpdate();}
}
public void RestoreObservationIndexes(IEnumerable<int> selected){
if(Items.Count==0)return;
// With 4 items, the input {3, 3, 7, -1} becomes {3}. The length check below can therefore equal
// Items.Count only when every item is requested.
var requested=selected.Where(i=>i>=0&&i<Items.Count).Distinct().ToArray();
if(requested.Length==Items.Count){SelectEveryObservation();return;}
var top=TopIndex;
BeginUpdate();
try{
if(!OperatingSystem.IsWindows()){ClearSelected();foreach(var index in requested)SetSelected(index,true);TopIndex=top;return;}
// Follows the same clear-then-set-each order as the branch above.
SendMessage(Handle,0x185,IntPtr.Zero,new IntPtr(-1));
foreach(var index in requested)SendMessage(Handle,0x185,new IntPtr(1),new IntPtr(index));
var select=Message.Create(Handle,0x2111,new IntPtr(0x10000),Handle);WndProc(ref select);TopIndex=top;
}finally{EndUpdate();}
}
}
