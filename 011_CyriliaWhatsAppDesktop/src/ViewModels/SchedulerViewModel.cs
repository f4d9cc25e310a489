/*
 * Holds one selectable scheduler member, and raises PropertyChanged only when its selection really
 * changes.
 */
using System;
using System.ComponentModel;

namespace Cyrilia.WhatsApp.Desktop.ViewModels
{
    public sealed class SchedulerCollectionMemberChoice : INotifyPropertyChanged
    {
        private readonly Func<bool> _canEdit; private bool _selected;
        /// <summary>
        /// The first selection is stored directly and skips canEdit.
        /// </summary>
        public SchedulerCollectionMemberChoice(long id,string name,string number,bool available,bool selected,Func<bool> canEdit){Id=id;Name=name;Number=number;IsAvailable=available;_selected=selected;_canEdit=canEdit;}
        public long Id{get;} public string Name{get;} public string Number{get;} public bool IsAvailable{get;}
        /// <summary>
        /// A repeated value is ignored. Any change is also ignored while canEdit, which is checked
        /// on every set, returns false.
        /// </summary>
        public bool IsSelected{get=>_selected;set{if(_selected==value||!_canEdit())return;_selected=value;PropertyChanged?.Invoke(this,new(nameof(IsSelected)));}}
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
