namespace Elteren;

/// <summary>
/// 远程文件夹的种类。Direct 必须是 0：Kind == default 就是「只列不拷，原地扫」；
/// 存下来的清单按数字记 Kind（老清单里 ftp:// 是 3），顺序不能动。
/// </summary>
public enum StoreKind
{
    Direct,
    Sftp,
    WebDav,
    Ftp,
}
