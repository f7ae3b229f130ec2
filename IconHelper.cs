using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    /// <summary>
    /// Caches each distinct image once, keyed by a hash of its bytes; the key is handed out as an
    /// icon index and later turned back into PNG or JPEG data by GetIconData.
    /// </summary>
    public class IconHelper : IDisposable
    {

        public enum IconSize : int // Size of an icon
        {
            Large,
            Small
        }


        public enum FolderType : int
        {
            Open,
            Closed
        }

        // 네이티브 아이콘 객체
        private IntPtr nativeObject;

        /// <summary>
        /// 아이콘 객체를 생성 (Windows 7에서만 동작)
        /// </summary>
        /// <param name="width">아이콘 너비</param>
        /// <param name="height">아이콘 높이</param>
        /// <returns>아이콘 객체</returns>
        [DllImport("ServerNetworkInterface.dll")]
        static extern IntPtr CreateIconHelperObject(int width, int height);

        /// <summary>
        /// 아이콘 객체를 제거 (Windows 7에서만 동작)
        /// </summary>
        /// <param name="obj">아이콘 객체</param>
        [DllImport("ServerNetworkInterface.dll")]
        static extern void DestroyIconHelper(IntPtr obj);

        /// <summary>
        /// 아이콘 객체를 통하여 thumbnail 가져오기 (Windows 7 에서만 동작)
        /// </summary>
        /// <param name="obj">아이콘 객체</param>
        /// <param name="filename">파일명</param>
        /// <param name="length">파일명에 대한 길이</param>
        /// <returns>비트맵 포인터</returns>
        [DllImport("ServerNetworkInterface.dll")]
        static extern IntPtr GetThumbnail(IntPtr obj, [MarshalAs(UnmanagedType.LPArray)] byte[] filename, int length);

        /// <summary>
        /// 아이콘 객체를 통하여 아이콘 가져오기 (Windows 7 에서만 동작)
        /// </summary>
        /// <param name="obj">아이콘 객체</param>
        /// <param name="filename">파일명</param>
        /// <param name="length">파일명에 대한 길이</param>
        /// <returns>비트맵 포인터</returns>
        [DllImport("ServerNetworkInterface.dll")]
        static extern IntPtr GetIcon(IntPtr obj, [MarshalAs(UnmanagedType.LPArray)] byte[] filename, int length);
        
        /// <summary>
        /// 파일 정보 획득
        /// </summary>
        /// <param name="name">파일 경로</param>
        /// <param name="size">아이콘 사이즈</param>
        /// <param name="linkOverlay">바로가기 여부</param>
        /// <returns>아이콘</returns>
        private Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            SHFILEINFO shfi = new SHFILEINFO();

            // SHGFI_USEFILEATTRIBUTES makes the shell pick the icon from the name and
            // FILE_ATTRIBUTE_NORMAL alone, so the file need not exist on disk.
            uint flags = ShellHelper.SHGFI_ICON | ShellHelper.SHGFI_USEFILEATTRIBUTES;

            // Each SHGFI flag is a separate bit, so adding them works the same as OR.
            if (linkOverlay) flags += ShellHelper.SHGFI_LINKOVERLAY;

            if (IconSize.Small == size) flags += ShellHelper.SHGFI_SMALLICON;
            else flags += ShellHelper.SHGFI_LARGEICON;

            ShellHelper.SHGetFileInfo(name, ShellHelper.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            // Clone before DestroyIcon so the returned Icon does not depend on the handle that is
            // destroyed next.
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            User32.DestroyIcon(shfi.hIcon);

            return icon;
        }

        /// <summary>
        /// 명시된 표준 경로에 대한 파일 정보 획득
        /// </summary>
        /// <param name="name">표준 경로</param>
        /// <param name="size">아이콘 사이즈</param>
        /// <returns>아이콘</returns>
        public static Icon GetSpecialFolderIcon(string name, IconSize size)
        {
            try
            {
                uint flags = ShellHelper.SHGFI_ICON;

                if (IconSize.Small == size) flags += ShellHelper.SHGFI_SMALLICON;
                else flags += ShellHelper.SHGFI_LARGEICON;

                SHFILEINFO shellInfo = new SHFILEINFO();
                ShellHelper.SHGetFileInfo(name, 0, ref shellInfo, (uint)Marshal.SizeOf(shellInfo), flags);

                Icon icon = (Icon)Icon.FromHandle(shellInfo.hIcon).Clone();
                User32.DestroyIcon(shellInfo.hIcon);

                return icon;
            }
            catch (Exception)
            { }

            return null;
        }

        // 기본 아이콘 인덱스
        int index = 2;

        /// <summary>
        /// Stays -1 if the built-in default image could not be stored.
        /// </summary>
        int defaultIconIndex = -1; //Default icon index for folder, etc without any icon

        //Hashtable to store the icons related to the files
        Hashtable iconTable = new Hashtable();

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="width">아이콘 너비</param>
        /// <param name="height">아이콘 높이</param>
        public IconHelper(int width, int height)
        {
            // 네이티브 객체 생성 및 기본 아이콘 저장
            this.nativeObject = CreateIconHelperObject(width, height);
            // Store the default image first so every failed lookup has a fallback index from the
            // start.
            StoreDefaultIcon();
        }

        /// <summary>
        /// Disposable에 대한 구현
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposable에 대한 구현 (실제 일을 함)
        /// </summary>
        /// <param name="bDisposing">명시적 호출 여부</param>
        protected virtual void Dispose(bool bDisposing)
        {
            try
            {
                // 네이티브 객체를 제거함
                if (this.nativeObject != IntPtr.Zero)
                {
                    DestroyIconHelper(this.nativeObject);
                    // Zeroing the handle keeps a second Dispose or the finalizer from destroying
                    // it again.
                    this.nativeObject = IntPtr.Zero;
                }

                // 명시적으로 호출했으면 finalize 에서 제외한다.
                if (bDisposing)
                {
                    GC.SuppressFinalize(this);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 소멸자
        /// </summary>
        ~IconHelper()
        {
            Dispose(false);
        }

        /// <summary>
        /// 기본 아이콘 저장
        /// </summary>
        private void StoreDefaultIcon()
        {
            try
            {
                // 리소스에 있는 기본 아이콘을 가져온다.
                Bitmap defaultIcon = PocketCloudAgent.Resource.deficon;

                // 기본 아이콘을 저장한다.
                defaultIconIndex = StoreIconToHashTable(defaultIcon, false);
            }
            catch (Exception) { }
        }

        // 파일 타입에 따른 Icon 컬렉션
        class IconInformation
        {
            // 썸네일 여부 (Windows 7 에서만 해당됨)
            public bool isThumbNail = false;

            // 비트맵
            public Bitmap bitmap = null;
        }

        /// <summary>
        /// Windows 비트맵을 그래픽 비트맵으로 변환
        /// </summary>
        /// <param name="nativehbitmap">핸들 비트맵</param>
        /// <param name="rotate">180도 회전 필요 여부</param>
        /// <returns>비트맵</returns>
        public static Bitmap CopyHBitmapToBitmap(IntPtr nativehbitmap, bool rotate)
        {
            // 비트맵 정보
            Bitmap bitmap;

            BitmapIntf.BITMAP tagetBitmap = new BitmapIntf.BITMAP();

            // native로 부터 복사, managed 오브젝트 생성
            BitmapIntf.GetObjectBitmap(nativehbitmap, Marshal.SizeOf(tagetBitmap), ref tagetBitmap);
            // This Bitmap wraps the native pixel buffer in place, with a stride of width times 4
            // bytes (32 bits per pixel). It must be drawn into bm2 before DeleteObject frees that
            // buffer.
            bitmap = new Bitmap(tagetBitmap.bmWidth, tagetBitmap.bmHeight, tagetBitmap.bmWidth * 4,
                                    PixelFormat.Format32bppArgb, tagetBitmap.bmBits);
            Bitmap bm2 = new Bitmap(tagetBitmap.bmWidth, tagetBitmap.bmHeight, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bm2);
            g.DrawImage(bitmap, 0, 0);
            g.Dispose();
            bitmap.Dispose();

            // 핸들 비트맵을 삭제함
            BitmapIntf.DeleteObject(nativehbitmap);

            // 180도 회전이 필요하면 회전시킨다.
            if (rotate)
            {
                // Rotate180FlipX amounts to a vertical flip only.
                bm2.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            return bm2;
        }

        /// <summary>
        /// 파일 타입에 따른 아이콘 인덱스 획득
        /// </summary>
        /// <param name="filepath">파일 경로</param>
        /// <returns>아이콘 인덱스</returns>
        public int GetFileIconIndex(string filepath)
        {
            // The native path needs version 6.1 (Windows 7) or later. Version 6.0 and earlier use
            // the shell-icon path.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                if (Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Minor >= 1)
                {
                    return GetFileIconIndexFromWin7(filepath);
                }
                else
                {
                    //    [ 최  적 화 ] Windows XP에서 Windows Vista 아이콘 정보 전송불가 
                    //    Windows7 미만 버젼에서는 Windows XP로 간주하여 아이콘 정보를 전송
                    return GetFileIconIndexFromWinXP(filepath);
                }
            }
            else
            {
                return GetFileIconIndexFromWinXP(filepath);
            }
        }

        public int GetFileIconIndexFromWinXP(string filepath)
        {
            try
            {
                Icon fileIcon;

                // 폴더일때는 특수폴더 처리 (폴더 아이콘이 꺠지는 증상 처리)
                if (Utility.IsFileOrDirectory(filepath) == CommandInfo.FileType.FOLDER)
                {
                    // Folders are looked up without USEFILEATTRIBUTES, so the shell reads the
                    // actual folder rather than a generic file icon.
                    fileIcon = GetSpecialFolderIcon(filepath, IconSize.Large);
                }
                else
                {
                    fileIcon = GetFileIcon(filepath, IconSize.Large, false);
                }

                // 이미지 액체 비트맵으로 변환
                Bitmap bitmap = fileIcon.ToBitmap();
                fileIcon.Dispose();

                // 해쉬 테이블에 저장
                return StoreIconToHashTable(bitmap, false);
            }
            catch (Exception e)
            {
                Utility.LogMessage("GetFileIconIndexFromWinXP : " + e.Message);
            }

            // On any failure the default index is returned, which is -1 if the default image was
            // never stored.
            return defaultIconIndex;
        }

        /// <summary>
        /// 아이콘을 해쉬테이블에 저장
        /// </summary>
        /// <param name="bitmap">비트맵</param>
        /// <returns>아이콘 인덱스</returns>
        public int StoreIconToHashTable(Bitmap bitmap, bool thumbnail)
        {
            // 비트맵 가져오기
            ImageConverter converter = new ImageConverter();
            // The hash is taken over the converted image bytes, so two identical bitmaps produce
            // the same key.
            byte[] bitmapBytes = converter.ConvertTo(bitmap, typeof(byte[])) as byte[];

            // hash 코드 생성
            SHA256Managed managed = new SHA256Managed();
            byte[] bitmapHash = managed.ComputeHash(bitmapBytes);
            string base64 = Convert.ToBase64String(bitmapHash);
            // String.GetHashCode is not stable across processes, so keys are only meaningful to
            // this running instance.
            int key = base64.GetHashCode();
            if (key < 0)
                key = key * -1;

            // 이미 동일한 아이콘이 존재하는 체크
            if (iconTable.ContainsKey(key))
            {
                //동일한 Image가 이미 Hash 테이블에 존재할 경우
                //일치하는 Image를 재활용한다.
                bitmap.Dispose();
                return key;
            }

            // 아이콘 정보 생성
            IconInformation info = new IconInformation();
            // The table keeps this bitmap for later GetIconData calls, so callers must not dispose
            // it.
            info.bitmap = bitmap;
            info.isThumbNail = thumbnail;

            // key, value 로 hash 테이블에 저장
            iconTable.Add(key, info);

            return key;
        }
        /// <summary>
        /// 파일 타입에 따른 아이콘 인덱스 획득
        /// </summary>
        /// <param name="filepath">파일 경로</param>
        /// <returns>아이콘 인덱스</returns>
        public int GetFileIconIndexFromWin7(string filepath)
        {
            try
            {
                // 썸네일 여부
                bool isThumbnail = true;

                // 아이콘
                IntPtr intPtr = IntPtr.Zero;

                // 파일의 바이너리 확장자를 획득함
                byte[] filename = System.Text.Encoding.UTF8.GetBytes(filepath);

                // 썸네일 추출
                intPtr = GetThumbnail(nativeObject, filename, filename.Length);

                // 썸네일이 없을 경우 OS에서 제공하는 아이콘 추출
                if (intPtr == IntPtr.Zero)
                {
                    // 썸네일이 아님
                    isThumbnail = false;

                    // 아이콘 추출
                    intPtr = GetIcon(nativeObject, filename, filename.Length);
                }

                // 유효한 아이콘 핸들이 있을 경우
                if (intPtr != IntPtr.Zero)
                {
                    // 직접 비트맵(Graphic)으로 변환 (아이콘일 경우 회전)
                    Bitmap bitmap = CopyHBitmapToBitmap(intPtr, !isThumbnail);

                    // 폴더일 경우
                    // 바로가기 파일일 경우
                    // 미디어 파일 또는 Jpg 파일이 아닐 경우
                    // 썸네일로 취급하지 않음
                    if (isThumbnail)
                    {
                        // 폴더일 경우
                        if (Utility.IsFileOrDirectory(filepath) == CommandInfo.FileType.FOLDER)
                        {
                            isThumbnail = false;
                        }
                        // 바로 가기 파일
                        else if (FileHelper.IsShortcutFile(filepath))
                        {
                            isThumbnail = false;
                        }
                        // 미디어 파일이 아니고 Jpg 파일이 아닐 경우
                        else if (!Utility.IsOfFileType(filepath, CommandInfo.FileType.VIDEOFILES) &&
                                 !Utility.IsOfFileType(filepath, CommandInfo.FileType.AUDIOFILES))
                        {
                            string extension = Path.GetExtension(filepath);

                            // A path without an extension gives an empty string here, so it is
                            // stored as a non-thumbnail.
                            if (!extension.Equals(".jpg", StringComparison.CurrentCultureIgnoreCase))
                            {
                                isThumbnail = false;
                            }
                        }
                    }

                    // 아이콘을 해쉬테이블에 저장해 둠
                    return StoreIconToHashTable(bitmap, isThumbnail);
                }
            }
            catch (Exception e)
            {
                Utility.LogMessage("GetFileIconIndexFromWin7 : " + e.Message);
            }

            return defaultIconIndex;
        }

        /// <summary>
        /// 아이콘 데이터 획득, 파일 타입에 따른 아이콘 데이터를 요청하는 경우 한 전처리
        /// </summary>
        /// <param name="index">인덱스</param>
        /// <param name="width">너비</param>
        /// <param name="height">높이</param>
        /// <returns>byte[] (PNG 데이터)</returns>
        public byte[] GetIconData(int index, int width, int height)
        {
            try
            {
                // An unknown index returns null from the Hashtable. The resulting exception is
                // caught and the default image is tried instead.
                IconInformation iconInfo = (IconInformation)iconTable[index];
                Bitmap pBitmap = iconInfo.bitmap;
                Bitmap resizedBitmap;

                // 요청한 사이즈와 다를 경우 리사이즈함
                if (pBitmap.Size != new Size(width, height))
                {
                    resizedBitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    Graphics gd = Graphics.FromImage(resizedBitmap);
                    gd.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gd.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gd.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gd.DrawImage(pBitmap, 0, 0, width, height);
                    gd.Dispose();
                }
                else
                {
                    resizedBitmap = pBitmap;
                }

                // 아이콘 데이터 추출
                MemoryStream stream = new MemoryStream();

                // 파일 타입에 따른 저장 (PNG/JPEG)
                if (iconInfo.isThumbNail)
                {
                    // JPEG has no alpha channel, so only thumbnails use it; icons stay PNG to keep
                    // transparency.
                    resizedBitmap.Save(stream, ImageFormat.Jpeg);
                }
                else
                {
                    resizedBitmap.Save(stream, ImageFormat.Png);
                }

                // 아이콘 반환
                byte[] body = stream.ToArray();
                if (resizedBitmap != pBitmap)
                {
                    resizedBitmap.Dispose();
                }
                return body;
            }
            catch (Exception) { }

            // 요청한 아이콘이 기본 아이콘일 경우
            if (defaultIconIndex == index)
            {
                return null;
            }

            // 요청한 아이콘이 존재하지 않을 경우 기본 아이콘 다시 요청 (재귀 호출 조심)
            return GetIconData(defaultIconIndex, width, height);
        }

        // 비트맵 인터페이스
        internal static class BitmapIntf 
        {
            /// <summary>
            /// CharSet.Auto binds to the wide-character GetObject on Windows NT-based systems.
            /// </summary>
            [DllImport("gdi32", EntryPoint = "GetObject", CharSet = CharSet.Auto)]
            public static extern int GetObjectBitmap([In] IntPtr hObject, int nCount, ref BITMAP lpObject);

            //Deleteobject to avoid memory leaks.
            [DllImport("gdi32.dll")]
            internal static extern bool DeleteObject(IntPtr hObject);

            /// <summary>
            /// Field order and types must match the Win32 BITMAP structure. bmBits is
            /// pointer-sized, so Marshal.SizeOf differs between 32-bit and 64-bit processes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct BITMAP
            {
                public int bmType;
                public int bmWidth;
                public int bmHeight;
                public int bmWidthBytes;
                public UInt16 bmPlanes;
                public UInt16 bmBitsPixel;
                public IntPtr bmBits;
            }
        }
    }
}
