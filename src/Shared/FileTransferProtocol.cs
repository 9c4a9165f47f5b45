namespace Fenlavia.Desktop.Shared;

public enum FileTransferDirection : byte
{
    Upload = 1,
    Download = 2,
}

public enum FileOp : byte
{
    ListRequest = 1,
    ListResponse = 2,
    MkdirRequest = 3,
    MkdirResponse = 4,
    TransferOffer = 5,
    TransferAccept = 6,
    TransferReject = 7,
    Chunk = 8,
    TransferDone = 9,
    TransferError = 10,
    Cancel = 11,
    DeleteRequest = 12,
    DeleteResponse = 13,
    RenameRequest = 14,
    RenameResponse = 15,
    CopyRequest = 16,
    CopyResponse = 17,
}
