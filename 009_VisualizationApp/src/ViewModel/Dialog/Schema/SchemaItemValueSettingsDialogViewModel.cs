using System.Collections.Generic;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.ViewModel.Dialog.Schema
{
    /// <summary>
    /// Edits a value item of a schema page in place: caption, font size, value-only display and the linked page.
    /// The caller restores the item when the dialog is cancelled.
    /// </summary>
    internal class SchemaItemValueSettingsDialogViewModel : AbstractConfirmDialogViewModel
    {
        private readonly ISchemaValueItem _Item;

        public SchemaItemValueSettingsDialogViewModel(ISchemaValueItem item, IReadOnlyList<ISchemaPage> pages)
        {
            _Item = item;
            Pages = pages;
        }

        public override string WindowTitle => _Item.OriginalCaption;

        /// <summary>
        /// The pages that the item can link to.
        /// </summary>
        public IReadOnlyList<ISchemaPage> Pages { get; }

        public string Caption
        {
            get => _Item.Caption;
            set
            {
                _Item.UpdateCaption(value);
                RaisePropertyChanged();
            }
        }

        public FontSize FontSize
        {
            get => _Item.FontSize;
            set
            {
                _Item.UpdateFontSize(value);
                RaisePropertyChanged();
            }
        }

        public bool DoRenderValueOnly
        {
            get => _Item.DoRenderValueOnly;
            set
            {
                _Item.UpdateDoRenderValueOnly(value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The id of the linked page, or null for no link.
        /// </summary>
        public string PageLinkIdentifier
        {
            get => _Item.PageLinkIdentifier;
            set
            {
                _Item.LinkPage(value);
                RaisePropertyChanged();
            }
        }

        public string NoPageLinkText => ViewLocalizationManager.Instance.TXT_SCHEMA_PAGELINK_NO_SELECTION;
    }
}
