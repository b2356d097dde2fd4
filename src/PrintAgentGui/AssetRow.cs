namespace PrintAgentGui;

/// <summary>One label of a print job as a row of the queue.</summary>
public class AssetRow : ObservableObject
{
    public QueueItem Item { get; set; }
    public string JobId { get; set; }

    private string _status;
    public string Status
    {
        get => _status;
        set
        {
            if (!Set(ref _status, value)) return;
            Raise(nameof(CanSelect));
            // A printed row leaves the selection.
            if (!CanSelect) IsSelected = false;
        }
    }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>Only rows not yet printed can be selected.</summary>
    public bool CanSelect => Status != "Хэвлэгдсэн";
}
