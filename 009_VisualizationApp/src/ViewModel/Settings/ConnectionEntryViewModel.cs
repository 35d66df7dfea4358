/*
 * Wraps a stored connection record for the settings list and exposes its device name and the base
 * class's display string. Equality holds when both wrap records that are equal by the default
 * comparer or that share an Id. The operators route through object.Equals, so two nulls compare
 * equal and one null compares unequal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft;
using Microsoft.Win32;
using System.Xml.Serialization;
using Visualization.App.Model.History.Dao;
using Visualization.App.ViewModel.Dialog.Connections;
using Newtonsoft.Json;

namespace Visualization.App.ViewModel.Settings
{
    internal class ConnectionEntryViewModel : Dialog.Connections.ConnectionEntryViewModel
    {
        private readonly ConnectionEntry _Model;


        public ConnectionEntryViewModel(ConnectionEntry model) : base(model)
        {
            // Rejecting null here lets Equals and Name read _Model without a guard.
            _Model = model ?? throw new ArgumentNullException(nameof(model));
        }


        public override bool Equals(object obj)
        {
            var b = obj as ConnectionEntryViewModel;
            // The as-cast yields null for any other type, including the base dialog view model, so
            // those never compare equal; casting to object keeps the null test a plain reference
            // check rather than a call to the overloaded operator.
            return (object)b != null && (EqualityComparer<ConnectionEntry>.Default.Equals(_Model, b._Model)
                                    || _Model.Id == b._Model.Id);
        }

        protected bool Equals(ConnectionEntryViewModel other)
        {
            return Equals(_Model, other._Model);
        }

        public override int GetHashCode()
        {
            return _Model.Id.GetHashCode();
        }


        public static bool operator ==(ConnectionEntryViewModel left, ConnectionEntryViewModel right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ConnectionEntryViewModel left, ConnectionEntryViewModel right)
        {
            return !Equals(left, right);
        }


        public string ConnectionDescription => base.GuiConnectionString;
        public string Name => _Model.DeviceName;

    }
}
