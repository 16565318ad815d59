/*
 * Plain data holders for rows read from the database, with public fields and no behaviour of their
 * own.
 */
namespace CapNhatBC2
{
    public class HoSoRow
    {
        public string MaDK, HoTen, TT_XuLy, TT_XuLy_Old, MaBC2;
    }

    public class KhoaRow
    {
        public string MaKH, TenKH;
        public int SoHV;
    }

    public class HocVienRow
    {
        public long STT;
        public string MaDK, HoVaTen, NgaySinh, CCCD, MaKhoaHoc, TenKhoaHoc, HangGPLX, MaBC2, TT_XuLy;
    }
}
