namespace HiddenPadWin.Native
{
    /// <summary>
    /// İstemciye dönülecek medya akış bilgisi.
    /// </summary>
    /// <param name="Status">Erişim sonucu.</param>
    /// <param name="FullPath">Dosyanın tam yolu (Status = Ok ise).</param>
    /// <param name="ByteLength">İçeriğin uzunluğu (Status = Ok ise).</param>
    /// <param name="ContentType">MIME türü (Status = Ok ise).</param>
    /// <param name="FileName">Yalın dosya adı (Status = Ok ise).</param>
    public readonly record struct MediaStreamInfo(
        MediaReadStatus Status,
        string? FullPath,
        long ByteLength,
        string? ContentType,
        string? FileName);
}
