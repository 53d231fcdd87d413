/*
 * Binds a native streaming library loaded as NativeSDK and adds a thin static layer that connects
 * managed events to its callbacks. It declares sequential structs, enums and delegate types that
 * mirror the native API, along with Cdecl imports. RvsSDK_Init must run first: it initialises the
 * library, sets device capacity and registers the system, command, detection, JPG/GIF and
 * recording callbacks, using whatever the static events hold at that moment. RVSSDK_Media_Init
 * then optionally configures one camera stream and one microphone, registers the capture callbacks
 * and starts media transmission. The static callback structs, IsFirRun, PUCSymbol and OS_Name are
 * shared state; the login callback reads them on the first successful connection to name the
 * device and set generated credentials.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace valrolia
{
    /// <summary>
    /// Every member is static, so the configuration it holds is process-wide. Calling RvsSDK_Init
    /// or RVSSDK_Media_Init a second time overwrites the same static structs and registers the
    /// native callbacks again.
    /// </summary>
    public class Rvs_Streamer
    {
        /// <summary>
        /// Library name the runtime's native loader resolves for every DllImport in this class,
        /// adding the platform's usual file prefix and extension. Changing it retargets all imports
        /// at once.
        /// </summary>
        private const string RvsStreamName = "NativeSDK";

        // 设置直播录制设备功能属性
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_CAPACITY
        {
            /// <summary>
            /// RvsSDK_Init fills all ten uint fields and passes the struct by ref to
            /// Rvs_Streamer_SetCapacity. The field order must match the native layout exactly,
            /// because LayoutKind.Sequential places them in declaration order, four bytes each.
            /// </summary>
            public uint uiRunMode;				    // 设备运行模式（0 为看护模式; 1 为直播分享模式; 2 为守卫模式; 3 为定时录制模式 ）
            public uint uiRecordMode;			    // 0 : 报警推送模式, 1 : 全天录制模式, 2 : 手自活动录制, 3 : 定时录制
            public uint uiTimeZoneMode;			    // 时间显示模式（ 0 以设备所处地环境时区； 1 以请求端 IP 解析的时区为准）
            public uint uiEchoCancelMode;		    // 回音消除能力 ( 0 不支持, 1 支持 )
            public uint uiWlanMode;                 // wlan操作模式 ( 0 apeap , 1 station)
            public uint uiSoundDetect;              // 声音检测 ( 0 不支持, 1 支持 )
            public uint uiObjectDetect;             // 物体检测（用于新版的移动侦测的物体检测算法）( 0 不支持, 1 支持 )
            public uint uiFaceDetect;               // 人形检测 ( 0 不支持, 1 支持 )
            public uint uiBehavior;                 // 行为检测（如吸烟等） ( 0 不支持, 1 支持 )
            public uint uiVibrationDetect;          // 震动检测 ( 0 不支持, 1 支持 )
        }

        // 设置媒体采集参数，为码流 i 设置参数
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_CAMERASTREAM_INFO
        {
            /// <summary>
            /// Held as uint rather than the enum type, so callers cast an
            /// EN_RVS_STREAMER_VIDEO_TYPE value into it. RVSSDK_Media_SetVideo stores H264, which
            /// is 2.
            /// </summary>
            public uint enVideoType;            //  EN_RVS_STREAMER_VIDEO_TYPE 类型
            public uint uiQuality;              //  编码清晰度 1-99
            public uint uiWidth;                // 	视频分辨率 640 
            public uint uiHeight;               //  360 
            public uint uiBitrate;              //  视频码率（單位：kbpsp）0usr定义 
            public uint uiFramerate;            //  视频帧率
            /// <summary>
            /// RVSSDK_Media_SetVideo sets only the type, width and height. This field stays 0
            /// there, as do quality, bitrate and frame rate.
            /// </summary>
            public uint uiIFrameInterval;       // 间隔几秒出一个关键帧。（1-5 秒， 视频定义越低，间隔应越久）；值为零有 SDK 自动调节
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_MIC_INFO
        {
            /// <summary>
            /// Cast from EN_RVS_STREAMER_AUDIO_TYPE in the same way as the video type.
            /// RVSSDK_Media_SetAudio stores AAC, which is 1, together with 8000 Hz, one channel and
            /// depth 16.
            /// </summary>
            public uint enAudioType;             //  EN_RVS_STREAMER_AUDIO_TYPE 数据格式 
            public uint uiSampleRate;            //  32000,48000 
            public uint uiChannel;               // 	单声道=1，双声道=2 
            public uint uiDepth;                 //  默认 8 或 16	
        }


        // 向SDK设置相机配置回调
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_MEDIA_AVCALLBACK
        {
            // 通知视频采集开关状态
            public PFUN_VIDEOCOLLECTFLAGNOTIFY pfunVCollectFlagNotify;//Delegate
            // 通知音频采集开关状态
            public PFUN_AUDIOCOLLECTFLAGNOTIFY pfunACollectFlagNotify;//Delegate
            // 通知关键帧请求
            public PFUN_ONKEYFRAMEREQUIRED pfunOnKeyFrameRequired;//Delegate

            // 获取一帧YUV420图像
            public PFUN_ONGETYUV420FRAME pfunOnGetOneYUV420Frame;//Delegate
            // 获取一帧JPEG用于缩略显示
            public PFUN_ONGETJPEGFRAME pfunOnGetOneJpegFrame;//Delegate
        }

        // SDK向高层播放回调
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_MEDIA_REVSTREAMCALLBACK
        {
            // 一帧接收到一帧音频数据
            public PFUN_REVSTREAMDATATOPLAY pfunOnRevAudioDataRecv;//Delegate
            // 一帧接收到一帧视频数据
            public PFUN_REVSTREAMDATATOPLAY pfunOnRevVideoDataRecv;//Delegate
        }

        // 直播 consume 各模块的系统回调
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_CALLBACK
        {
            /// <summary>
            /// In _RVS_STREAMER_CALLBACK only pfunLoginResult and pfunOnStreamerNotify are given
            /// lambdas. The other seven delegate fields stay null, and a null delegate is
            /// marshalled as a null function pointer.
            /// </summary>
            public PFUN_ONLOGINRESULT pfunLoginResult;
            public PFUN_ONUPDATECID pfunOnUpdateCID;
            public PFUN_ONDEVICENAMECHANGE pfunOnDeviceNameChangeByRemote;
            public PFUN_ONUPDATEUSERNAME pfunOnUpdateUserNameByRemote;
            public PFUN_ONSESSIONSTATECHANGE pfunOnSessionStateChange;
            public PFUN_ONWATCHSTATECHANGE pfunOnWatchStateChange;
            public PFUN_ONBEEPSTATECHANGE pfunOnBeepStateChange;
            public PFUN_ONALARMRECORDSTATECHANGE pfunOnAlarmRecordStateChange;
            public PFUN_ON_STREAMER_NOTIFY pfunOnStreamerNotify;
        }

        // ------------------回调参数--------------------

        // 用于采集靠直播服务器控制切换成码流
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_CMD_CALLBACK
        {
            // 接收 对端 CID 通过媒体通道，发送过来的直播控制属性
            public PFUN_ONPTZMOVECTRL pfunOnPtzMoveControl;

            //发送 email 测试请求
            public PFUN_ONEMAILSETTING pfunOnEmailSetting;

            //触发警示灯输入；触发警示灯；AlarmOutIndex(默认值 0 ；1、为 DO1 ； 2 为 D02 ，依次类推）	//门打开灯   门打开取模开启  Dio类型
            public PFUN_ONSWITCHALARMOUT pfunOnSwitchAlarmOut;

            // 获取摄像机的本地时间
            public PFUN_ONGETLOCALTIME pfunOnGetLocalTime;

            // 设置摄像机的本地时间
            public PFUN_ONSETLOCALTIME pfunOnSetLocalTime;

            // 获取SD卡信息
            public PFUN_ONGETSDCARDINFO pfunOnGetSDCardInfo;

            // 格式化SD卡
            public PFUN_ONFORMATSDCARD pfunOnFormatSDCard;

            // 开关手电筒
            public PFUN_ONSWITCHTORCH pfunOnSwitchTorch;

            // 设置WIFI参数
            public PFUN_ONSETWIFI pfunOnSetWifi;

            // 获取WIFI开关状态
            public PFUN_ONGETWIFISTATUS pfunOnGetWifiStatus;

            // 数据透传
            public PFUN_ONRECVDATA pfunOnRecvData;

            // 设置摄像机的图像旋转参数
            public PFUN_ONCAMERAROTATE pfunOnCameraRotate;

            /// <summary>
            /// RvsSDK_Init assigns these four MP3 notice fields and pfunOnRecvData. The remaining
            /// eleven command delegates in this struct stay null when it is passed to
            /// Rvs_Streamer_Cmd_SetCallback.
            /// </summary>
            public PFUN_ON_NOTICE_ADD_MP3 pfunNoticeAddMp3;
            public PFUN_ON_NOTICE_DEL_MP3 pfunNoticeDelMp3;
            public PFUN_ON_NOTICE_SET_MP3 pfunNoticeSetMp3;
            public PFUN_ON_NOTICE_GET_LIST pfunNoticeGetMp3List;
        }

        // 定时录制planning
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_SCHEDULE_SETTING
        {
            /// <summary>
            /// One schedule entry, embedded inline in both the detection and the timed-recording
            /// setting structs. The struct holds a bool and a char array, so it is not blittable
            /// and the marshaller copies it field by field.
            /// </summary>
            public uint uiSeq;				    // 序列 ，（从 0 开始）
            public bool bEnable;			    // 使能 (0 关闭 ， 1 打开)
            /// <summary>
            /// Marshalled as a fixed inline block of three elements, not as a pointer, so the
            /// struct keeps a constant size. The array itself is still a managed reference that is
            /// null until it is assigned.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] ucRes;			    // 保留字段
            public uint uiStartPoint;			// 起始点， 0~144
            public uint uiEndPoint;				// 结束点， 0～144
            /// <summary>
            /// Worked example from the bit layout in the comment: Monday to Friday are bits 1 to 5,
            /// giving 0b0111110 = 62. Adding Sunday, bit 0, gives 63, and all seven days give 127.
            /// </summary>
            public uint uiWeekFlag;			    // 工作日标识， bit0 表示星期天， bit1 ~bit6 表示星期一~六
        }

        // MOTION,SOUND,OBJECT,FACE,BEHAVIOR,VIBRATION
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_DETECT_SETTING
        {
            /// <summary>
            /// Nested by value, so the schedule's fields sit at the start of this struct, before
            /// uiSensitive, in the marshalled layout. The detection setters and getters below pass
            /// arrays of this struct.
            /// </summary>
            public ST_RVS_STREAMER_SCHEDULE_SETTING schedule;
            public uint uiSensitive;        //灵敏度
        }

        // 定时录制
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_TIMERECORD_SETTING
        {
            /// <summary>
            /// Same inline schedule as the detection setting, followed by one more uint. Used by
            /// the schedule-record setters and getters and by PFUN_ONTIMERECORDSETTINGUPDATE.
            /// </summary>
            public ST_RVS_STREAMER_SCHEDULE_SETTING schedule;
            public uint uiParam;        // 保留字段 
        }

        /// <summary>
        /// RvsSDK_Init assigns only pfunOnBuzzerTrigger here. The start, stop and alarm-out fields
        /// stay null when the struct is passed by value to Rvs_Streamer_SetMediaMotionStatusFuns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK
        {
            // 步骤二：开启运动检测时 （ consume 模式， 插入 jpeg 交流， 接收对端的社交通知） 业务层以该回调做为运动检测启动通知，执行插件模型加载操作； 以调用Rvs_Streamer_SetObjectDetectFuns 检测为准
            public PFUN_ONMOTIONDETECT_START pfunOnMotionDetectStart;

            // 步骤三，关闭运动检测时 （ consume 模式， 删除 jpeg 交流， 接收对端的社交通知） 业务层以该回调做为运动检测关闭通知，执行插件模型释放操作
            public PFUN_ONMOTIONDETECT_STOP pfunOnMotionDetectStop;

            // 溢出alarm状态
            public PFUN_ONMOTIONDETECTALARMOUT pfunOnMotionDetectAlarmOut;

            /// <summary>
            /// Filled from SDK_OnNoticeBUZZER_TRIGGER as it stands when RvsSDK_Init runs. It
            /// receives a camera index and a motion type.
            /// </summary>
            public PFUN_ON_NOTICE_BUZZER_TRIGGER pfunOnBuzzerTrigger;
        }
        #region DLL支持
        /// <summary>
        /// Takes two ints and returns an int. It uses the same library and calling convention as
        /// every other import in this class.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Add(int a, int b);

        // 初始化
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Init(string pucWorkPath, string pucCachePath, string pucAppVersion,
            string pucCompanyID, string pucCompanyKey, string pucAppID, string pucLicense, string pucSymbol);

        // 设置直播录制设备功能属性
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetCapacity(ref ST_RVS_STREAMER_CAPACITY pstCapacity);

        // 登录直播服务器
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Login();

        // 取消登录直播服务器
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Logout();

        // ...退出并释放内存
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Destroy();

        // 设置 直播 consume 各模块的系统回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetCallback(ST_RVS_STREAMER_CALLBACK stRvsStreamerCallback);

        // 设置设备名称
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetDeviceName([MarshalAs(UnmanagedType.LPStr)] string pucDeviceName);

        // 获取设备名称
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_GetDeviceName(out IntPtr ppucDeviceName);

        // 设置设备所属操作系统样式
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetOsVersion([MarshalAs(UnmanagedType.LPStr)] string pucOsVersion); 

        // 设置设备授权用户名和密码
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetUserNameAndPwd([MarshalAs(UnmanagedType.LPStr)] string pucUserName, [MarshalAs(UnmanagedType.LPStr)] string pucPwd);

        // 获取设备授权用户名和密码
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_GetUserNameAndPwd(out IntPtr ppucUserName, out IntPtr ppucPwd);

        // 获取CID
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong Rvs_Streamer_GetCID();

        // 获取 SYMBOL
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Rvs_Streamer_GetSymbol(out IntPtr ppucSymbol);

        // 设置设备性能能力
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetDeviceAbility(EN_RVS_DEVICE_ABILITY enAbility);

        // 设置图片内存直推标记
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_SysSetMemoryPushFlag(uint uiFlag);

        // 取得图片内存直推标记
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Rvs_SysGetMemoryPushFlag();

        /// <summary>
        /// The path is marshalled as a fixed inline block of 256 elements, followed by two uint
        /// dimensions. A longer path cannot fit in this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_RVS_JPG_FILE_INF
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] aucJpgPath;     // jpg文件的路径
            public uint uiWidth;            // 图片宽
            public uint uiHeight;           // 图片高
        }



        // 设置数据透传回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Rvs_Streamer_Cmd_SetCallback(ref ST_RVS_STREAMER_CMD_CALLBACK pstRvsStreamerCmdCallback);

        // 对端发送自定义数据
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Rvs_Streamer_Cmd_SendCustomData(ulong llidCid, [MarshalAs(UnmanagedType.LPStr)] string pucData, uint uiLen);

        // 远程查看设备的增值服务状态
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Rvs_BHaveService(EN_RVS_SERVICE_TYPE enMedtSrvType);

        // 获取对端通知附件的本地地址
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Cmd_GetAttachmentPath([MarshalAs(UnmanagedType.LPStr)] string pucNoticeId, ref IntPtr ppAttachmentPath);

        // 删除通知列表信息
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_ClearHistoryRecord();

        ///////////////////////////////////////
        /// 十六、JPG文件多文件合并成多画面JPG文件处理
        /// 			
        /// 说明：当业务层有jpg 拼接成大图的操作以向业务层发起jpg 大图拼接请求，
        /// 免去SDK 中进行图片压缩时 2~3S的处理时间， 建议业务层自行定义大图拼接处理，以减缓内存压力；
        /// 以下 GIF 操作 同
        //
        // 设置SDK JPG文件合并回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetJpgMergeFuns(PFUN_ON_MERGE_JPGFILE pFunMergeFiles);

        ///////////////////////////////////////
        /// 十七、GIF文件多文件组包成GIF文件处理
        // 设置SDK GIF文件组包回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetGifObjectFuns(PFUN_GIFOBJECT_CREAT pFunCreat, PFUN_GIFOBJECT_WRITEFRAME pfunWrite,
             PFUN_GIFOBJECT_GETGIFDATA pfunGetData, PFUN_GIFOBJECT_DESTROY pfunDestroy);

        ///////////////////////////////////////
        /// 十九、设置移动侦测状态回调（物体侦测、运动侦测、人形侦测共用）
        // 設置移動偵測狀態回調
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetMediaMotionStatusFuns(ST_RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK pstRvsMediaMotionStatusCallback);

        // 将该设备不覆盖的字段做为
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_PushEgrNotice();

        ///////////////////////////////////////
        /// 二十、直播SDK的媒体采集封装
        // 设置摄像机个数，如一 \二 \三 \四摄
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetCameraCount(uint uiCount);


        /// <summary>
        /// The byte array is marshalled as a pointer to its first element, with [In] so nothing is
        /// copied back. The method takes no length argument, so the native side works out how much
        /// to read.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_AddWatermark(uint uiCameraId, uint uiStreamId, [In][MarshalAs(UnmanagedType.LPArray)] byte[] pstVideoFormat);

        // 设置麦克风个数
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetMicCount(uint uiCount);

        // 设置麦克风的属性
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetMicProperty(uint iMicId, ref ST_RVS_STREAMER_MIC_INFO pstAudioFormat);

        // 设置摄像机的局部码流的个数
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetCameraStreamCount(int iCamId, uint uiStreamCount);

        // 设置摄像机的性能
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetCameraCapacity(uint uiCameraId, ref ST_RVS_CAMERA_CAPACITY pstCameraCapacity);

        /// <summary>
        /// Has no StructLayout attribute, but C# structs default to sequential layout, so it
        /// marshals in declaration order like the others. RVSSDK_Media_SetVideo sets the four modes
        /// to 0 and uiDefinition to the caller's supportResolution.
        /// </summary>
        public struct ST_RVS_CAMERA_CAPACITY
        {
            public uint uiPTZMoveMode;		// EN_RVS_STREAMER_PTZMOVE_CTRL  (0~支持云台控制，1~支持移动控制)
            public uint uiTorchMode;		// ( 0 支持手电筒, 1 不支持手电筒 )
            public uint uiRotateMode;		// ( 0 支持旋转, 1 不支持旋转 )
            public uint uiStreamMode;		// 摄像机码流的播送模式（0 sigcast 单播， 1 avcast 广播）
            public uint uiDefinition;
        }

        // 设置摄像机码流的属性
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetCameraStreamProperty(uint uiCameraId, uint uiStreamId, ref ST_RVS_STREAMER_CAMERASTREAM_INFO pstVideoFormat);

        // 写入视频帧数据
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_WriteVideoData(uint uiCammeraId, uint uiStreamId, [MarshalAs(UnmanagedType.LPArray)] byte[] pucData, uint uiLen, uint uiTimestamp, bool bIFrame);

        /// <summary>
        /// Same buffer contract as WriteVideoData but without the key-frame flag. The byte array is
        /// pinned only for the duration of the call, and uiLen is passed separately, so a larger
        /// reused buffer can be written partially.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_WriteRawData(uint uiCammeraId, uint uiStreamId, [MarshalAs(UnmanagedType.LPArray)] byte[] pucData, uint uiLen, uint uiTimestamp);
        // 写入音频数据
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_WriteAudioData(uint iMicId, [MarshalAs(UnmanagedType.LPArray)] byte[] pucData, uint uiLen, uint uiTimestamp);

        // 设置媒体采集相关的回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetAVCallback(ref ST_RVS_STREAMER_MEDIA_AVCALLBACK pstRvsAVCallback);

        // 启动直播媒体的传输
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_Start();

        //设置摄像机i的定时录制(多看中每天分24个小时设置)
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetScheduleRecordSettings(uint uiCammeraId, uint uiScheduleCount, 
            [In]ST_RVS_STREAMER_TIMERECORD_SETTING[] pstValue);

        // 获取摄像机i的定时录制
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_GetScheduleRecordSettings(int iCamIndex, out int puiScheduleCount, 
            [Out] ST_RVS_STREAMER_TIMERECORD_SETTING[] ppstScheduleRecordSettings);

        ///////////////////////////////////////
        /// 二十一、录制功能的封装

        // 设置录制文件路径
        // 1,设置录制的权限(640，645)
        // 2，设置录制文件路径（相对于根目录）
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetRecordPath([MarshalAs(UnmanagedType.LPStr)] string pucPath);

        // 获取直播用户路径下的磁盘信息
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetOnUsrGetDiskInfCallback(PFUN_ONGETUSRDISKINF pfunOnGetUsrDiskInf);

        ///////////////////////////////////////
        /// 二十二、直播SDK录制端软编码VC，
        /// rvs_media支持 VP8和VP9视频内容的编码（如RGB， BGR24, RGB32， BGRA32，I420, NV12, NV21）, 
        /// RVSMedia支持基于AES的视频源码加密

        // 媒体视频帧数据编码的回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetVideoEncoderCallback(PFUN_CREATE_VENCODER pfunCreate, PFUN_ENCODE_VFRAME pfunEncode, PFUN_FREE_VENCODER pfunFree);

        ///////////////////////////////////////
        /// 二十三、设置动态侦测
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetMotionDetectSettings(uint uiCammeraId, uint uiScheduleCount, 
            [In]ST_RVS_STREAMER_DETECT_SETTING[] pstMotionDetectSettings);

        /// <summary>
        /// Fills a caller-allocated array: the marshaller does not size an [Out] array, so pass one
        /// long enough for the expected entries and read the count from uiScheduleCount.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_GetMotionDetectSettings(uint uiCammeraId, out uint uiScheduleCount, 
            [Out] ST_RVS_STREAMER_DETECT_SETTING[] pstMotionDetectSettings);

        ///////////////////////////////////////
        /// 二十四、设置声音侦测
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetSoundDetectSettings(uint uiCammeraId, uint uiScheduleCount, [In] ST_RVS_STREAMER_DETECT_SETTING[] pstSoundDetectSettings);

        /// <summary>
        /// Same caller-allocated [Out] array pattern as the motion-detect getter, here for sound
        /// detection.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_GetSoundDetectSettings(uint uiCammeraId, out uint uiScheduleCount, [Out] ST_RVS_STREAMER_DETECT_SETTING[] pstSoundDetectSettings);

        // 设置行为侦测
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetBehaviorDetectSettings(uint uiCammeraId, uint uiScheduleCount, [In] ST_RVS_STREAMER_DETECT_SETTING[] pstBehaviorDetectSettings);

        /// <summary>
        /// Same caller-allocated [Out] array pattern, here for behavior detection.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_GetBehaviorDetectSettings(uint uiCammeraId, out uint uiScheduleCount, [Out] ST_RVS_STREAMER_DETECT_SETTING[] pstBehaviorDetectSettings);
 
        // 设置/获取对应全局值

        // 设置声音检测标志（分贝报警是否实时更新）
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetSoundDetectFlag(uint uiFlag);

        /// <summary>
        /// The flag is returned through the out parameter, not through the int return value.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_GetSoundDetectFlag(out uint uiFlag);

        // 设置声音检测的分贝（默认 50db）
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetSoundDetectDb(uint uiDb);

        /// <summary>
        /// The decibel level comes back through uiDb. Its setter's comment gives 50 dB as the
        /// default.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_GetSoundDetectDb(out uint uiDb);

        // 设置声音侦测的处理函数
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetAudioDetectCallback(PFUN_ON_AUDIO_DETECT pfunOnAudioDetect);

        ///////////////////////////////////////
        /// 二十五、写入音视频数据
        // 写入音视频数据
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetRevCallback(ref ST_RVS_STREAMER_MEDIA_REVSTREAMCALLBACK pfunOnAudioDetect);

        ///////////////////////////////////////
        /// 二十六、设置运行时回调更改码流属性 （在 Rvs_Streamer_Media_Start 之前调用）
        // ** 注： 当该接口回调一个分辨率时， Native SDK 会保持当前的分辨率不变;直至 APP 层 Split 调用 Rvs_Streamer_Media_WriteVideoData ** //
        // 高清码流相对标清码流分辨率高
        // 手机网络环境 pfunUpdateCBStreamWithMobileNetwork
        // 直播优选环境 pfunUpdateSDStreamWithVIP
        // 标清码流回调
        // --------------------------------------------------------
        // ----------                NoraML     HD  SD-------------
        // 手机网络  HD/SD-SDNoraml     HD---------HD&Nomal-SD-----
        // 直播优选  Nomal-SD     	    SD		   HD-------------
        // --------------------------------------------------------
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_ChangeCameraStreamProperty(uint uiCameraId, uint uiStreamId, ref ST_RVS_STREAMER_CAMERASTREAM_INFO pstVideoFormat);

        ///////////////////////////////////////
        /// 二十七、检测处理
        // 设置motion 的警报器触发事件放入预处理中
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetMotionDetectSwitchCallback(PFUN_ONMOTIONSWITCHCHANGE pfunOnMotionSwitchChange);

        // 初始化录制
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_InitRecord();

        // 设置定时录制相关通知
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_Media_SetRecordSettingsCallback(PFUN_ONTIMERECORDSETTINGUPDATE pfunOnScheduledRecordSetting);

        // 设置人脸检测回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetFaceFuns(PFUN_FACE_CREAT pFunCreat, PFUN_FACE_PROCESS pfunProc, PFUN_FACE_DESTROY pfunDestroy);

        // 设置物体检测回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetObjectDetectFuns(PFUN_OBJECT_CREAT pFunCreat, PFUN_OBJECT_PROCESS pfunProc, PFUN_OBJECT_DESTROY pfunDestroy);

        // 设置物体检测状态回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetObjectDetectStatusFuns(PFUN_RVS_OBJECT_NOTIFY pFunNfy);

        // 设置行为检测回调
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetBehaviorDetectFuns(PFUN_BEHAVIOR_CREAT pFunCreat, PFUN_BEHAVIOR_PROCESS pfunProc, PFUN_BEHAVIOR_DESTROY pfunDestroy);

        // 设置/获取行为检测标志
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_SetBehaviorDetectFlag(uint uiFlag);

        /// <summary>
        /// The current behavior flag is written to uiFlag, as with the sound-detect getter.
        /// </summary>
        [DllImport(RvsStreamName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Rvs_Streamer_GetBehaviorDetectFlag(out uint uiFlag);


        /// <summary>
        /// Delegate type of pfunOnMotionDetectAlarmOut in the motion-detect callback struct.
        /// RvsSDK_Init leaves that field null.
        /// </summary>
        public delegate int PFUN_ONMOTIONDETECTALARMOUT(uint uiCamIndex);
        #endregion

        /// <summary>
        /// These static fields hold the struct copies last handed to native setters. Because they
        /// live in static fields, the delegates inside them stay referenced while the class is
        /// loaded, and the native side may keep calling those function pointers.
        /// </summary>
        private static ST_RVS_STREAMER_MEDIA_AVCALLBACK _RVS_STREAMER_MEDIA_AVCALLBACK;
        private static ST_RVS_CAMERA_CAPACITY _RVS_CAMERA_CAPACITY;
        private static ST_RVS_STREAMER_CAMERASTREAM_INFO _RVS_STREAMER_CAMERASTREAM_INFO;
        private static ST_RVS_STREAMER_MIC_INFO _RVS_STREAMER_MIC_INFO;
        /// <summary>
        /// Built in RvsSDK_Init and passed by ref, so the native call sees the field itself rather
        /// than a temporary copy.
        /// </summary>
        private static ST_RVS_STREAMER_CAPACITY _RVS_STREAMER_CAPACITY;
        private static ST_RVS_STREAMER_MEDIA_REVSTREAMCALLBACK _RVS_STREAMER_MEDIA_REVSTREAMCALLBACK;
        /// <summary>
        /// Built in RvsSDK_Init from five events: receive-data and the four MP3 notices.
        /// </summary>
        private static ST_RVS_STREAMER_CMD_CALLBACK _RVS_STREAMER_CMD_CALLBACK;
        private static ST_RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK _RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK;
        /// <summary>
        /// Value type used by the collect-flag callbacks: 0 means capture off and 1 means on.
        /// </summary>
        public enum EN_RVS_STREAMER_MEDIA_COLLECT_FLAG
        {
            E_RVS_STREAMER_MEDIA_COLLECT_CLOSE = 0,                // 当前状态为采集关
            E_RVS_STREAMER_MEDIA_COLLECT_OPEN = 1,                 // 当前状态为采集开
        }
        /// <summary>
        /// RVSSDK_Media_SetVideo casts E_RVS_STREAMER_VIDEO_TYPE_H264, which is 2, into the stream
        /// info's uint field.
        /// </summary>
        public enum EN_RVS_STREAMER_VIDEO_TYPE
        {
            E_RVS_STREAMER_VIDEO_TYPE_NOVIDEO = 0,                 // no video
            E_RVS_STREAMER_VIDEO_TYPE_JPEG = 1,
            E_RVS_STREAMER_VIDEO_TYPE_H264 = 2,
            E_RVS_STREAMER_VIDEO_TYPE_RAW = 3
        }
        /// <summary>
        /// RVSSDK_Media_SetAudio casts E_RVS_STREAMER_AUDIO_TYPE_AAC, which is 1, into the mic
        /// info.
        /// </summary>
        public enum EN_RVS_STREAMER_AUDIO_TYPE
        {
            E_RVS_STREAMER_AUDIO_TYPE_NOAUDIO = 0,                 // no audio
            E_RVS_STREAMER_AUDIO_TYPE_AAC = 1,
            E_RVS_STREAMER_AUDIO_TYPE_G711A = 2,
            E_RVS_STREAMER_AUDIO_TYPE_G711U = 3,
            E_RVS_STREAMER_AUDIO_TYPE_PCM16 = 4,
        }

        // 设备性能能力
        public enum EN_RVS_DEVICE_ABILITY
        {
            /// <summary>
            /// Values passed to Rvs_Streamer_SetDeviceAbility, ordered from 0 for the richest
            /// device tier to 2 for the poorest.
            /// </summary>
            EN_RVS_DEVICE_ABILITY_RICH = 0,
            EN_RVS_DEVICE_ABILITY_MID = 1,
            EN_RVS_DEVICE_ABILITY_POOR = 2,
        }

        // 登录错误码
        public enum EN_RVS_LOGIN_ERR2
        {
            /// <summary>
            /// Delivered as the third argument of PFUN_ONLOGINRESULT. The login lambda forwards it
            /// to SDK_OnLoginResult without inspecting it.
            /// </summary>
            E_RVS_LOGIN_ERR_ = 0,
            E_RVS_LOGIN_ERR_SERVICEGETERR = 1,
            E_RVS_LOGIN_ERR_AUTH_ERRCOMPANYINFO = 2,
            E_RVS_LOGIN_ERR_AUTH_ERRLICENSE = 3,
            E_RVS_LOGIN_ERR_AUTH_TIMEOUT = 4,
            E_RVS_LOGIN_ERR_CONNECT_ERR = 5,
            E_RVS_LOGIN_ERR_REGISTER_ERR = 6,
            E_RVS_LOGIN_ERR_ALLOCATE_ERR = 7,
            E_RVS_LOGIN_ERR_GETSYSCONFIG_ERR = 8,
            E_RVS_LOGIN_ERR_UPLOADINFO_ERR = 9,
            E_RVS_LOGIN_ERR_CONNECT_INTERUPT = 10,
        }

        // 登录状态
        public enum EN_RVS_LOGIN_STATE2
        {
            /// <summary>
            /// The login lambda acts only on E_RVS_LOGIN_STATE_CONNED, value 2. Every other state
            /// falls to the default branch and does nothing beyond raising SDK_OnLoginResult.
            /// </summary>
            E_RVS_LOGIN_STATE_IDLE = 0,
            E_RVS_LOGIN_STATE_CONNING = 1,
            E_RVS_LOGIN_STATE_CONNED = 2,
            E_RVS_LOGIN_STATE_DISCONNED = 3,
        }

        // 会话状态
        public enum EN_RVS_SESSION_STATE
        {
            /// <summary>
            /// Reported through PFUN_ONSESSIONSTATECHANGE for a remote CID. That delegate field is
            /// left null in this class.
            /// </summary>
            E_RVS_SESSION_STATE_INIT = 0,
            E_RVS_SESSION_STATE_CONNECTING = 1,
            E_RVS_SESSION_STATE_CONNECTED = 2,
            E_RVS_SESSION_STATE_CANUSE = 3,
            E_RVS_SESSION_STATE_CONNECT_ERROR = 4,
        }

        // 清晰度类型
        public enum EN_RVS_STREAMER_DEFINITION
        {
            /// <summary>
            /// Every non-zero value is a distinct bit, from 1 up to 32. For example, 4 is 1280x720
            /// and 8 is 1920x1080. ST_RVS_CAMERA_CAPACITY.uiDefinition is a uint and takes the
            /// caller's supportResolution directly.
            /// </summary>
            EN_RVS_DEFINITION_NONE = 0,
            EN_RVS_DEFINITION_SD_640_480 = 1,
            EN_RVS_DEFINITION_SD_800_600 = 2,
            EN_RVS_DEFINITION_HD_1280_720 = 4,
            EN_RVS_DEFINITION_HD_1920_1080 = 8,
            EN_RVS_DEFINITION_HD_4MP = 16,
            EN_RVS_DEFINITION_HD_4K = 32,
        }

        // JPEG 类型
        public enum EN_RVS_STREAMER_JPEG_TYPE
        {
            /// <summary>
            /// Passed to PFUN_ONGETJPEGFRAME so the handler knows which JPEG size to return: 0 for
            /// HD, 1 for normal, 2 for icon.
            /// </summary>
            EN_RVS_STREAMER_JPEG_TYPE_HD = 0,
            EN_RVS_STREAMER_JPEG_TYPE_NORMAL = 1,
            EN_RVS_STREAMER_JPEG_TYPE_ICON = 2,
        }

        // 接收数据类型
        public enum EN_RVS_STREAMER_MEDIA_REVDATATYPE
        {
            /// <summary>
            /// Tells a PFUN_REVSTREAMDATATOPLAY handler whether the received bytes are audio (1) or
            /// video (2). Only the audio slot is registered in RvsSDK_Init.
            /// </summary>
            E_RVS_STREAMER_MEDIA_REVDATATYPE_AUDIO = 1,
            E_RVS_STREAMER_MEDIA_REVDATATYPE_VIDEO = 2,
        }

        // 云台/移动控制
        public enum EN_RVS_STREAMER_PTZMOVE_CTRL
        {
            /// <summary>
            /// Passed to PFUN_ONPTZMOVECTRL, and mirrors the 0/1 meaning of
            /// ST_RVS_CAMERA_CAPACITY.uiPTZMoveMode.
            /// </summary>
            EN_RVS_STREAMER_PTZMOVE_CTRL_PTZ = 0,
            EN_RVS_STREAMER_PTZMOVE_CTRL_MOVE = 1,
        }

        /// <summary>
        /// First argument of PFUN_ON_STREAMER_NOTIFY. The values are 0, 1, 3, 4 and 5, so handlers
        /// should switch on the names rather than assume a contiguous range.
        /// </summary>
        public enum EN_RVS_STRAMER_NTF_TYPE
        {
            EN_RVS_NTF_PUSH_SWITCH = 0,                            // 通知开关 
            EN_RVS_NTF_CTRL_SWITCH = 1,                            // 云控开关 （增值服务到期）
            EN_RVS_NTF_VALUEADDED_STATE = 3,                       // 增值服务状态（低速）
            EN_RVS_NTF_ALARM_RECORD = 4,                           // 报警录制状态
            EN_RVS_NTF_TIMED_RECORD = 5,                           // 定时录制状态
        }

        // 增值服务id
        public enum EN_RVS_SERVICE_TYPE
        {
            /// <summary>
            /// Argument of Rvs_BHaveService. The numbering has gaps above 20, for example 24, 26,
            /// 28, 30 and 32, and 65535 marks an invalid service.
            /// </summary>
            EN_S_AI_FACE = 0,                                      // 人脸识别 
            EN_S_HUMAN = 1,                                        // 人形识别 （人形识别  【人形识别仅在设备端支持， SDK 不支持该服务检车， 仅默认APP 判断】）
            EN_S_CLOUD = 2,                                        // 云录制 (云录制增值服务报警录制)
            EN_S_RING = 3,                                         // 振铃 
            EN_S_ZOOM = 4,                                         // 电子变焦 = 4
            EN_S_VIBRATION = 5,                                    // 震动侦测
            EN_S_HD = 6,                                           // HD 录制 (HD通知录制增值服务【手工录制、报警录制）)
            EN_S_AD = 7,                                           // AD ?
            EN_S_MULTI_SCRENN = 8,                                 // 多画面支持
            EN_S_TIME_LAPSE = 9,                                   // 延时摄影
            EN_S_TWO_WAY_INTERCOM = 10,                            // 双向对讲
            EN_S_DOWNLOAD = 11,                                    // 视频文件下载  (原生录制、切片录制（视频文件下载）)
            EN_S_PUSH_GIF = 12,                                    // 推动图GIF
            EN_S_PUSH = 13,                                        // 流媒体录制（通知推送） = 13
            EN_S_HIDE = 14,                                        // 隐藏
            EN_S_COVER = 15,                                       // 遮盖
            EN_S_REAL_VIEDO = 16,                                  // 显示的实时画面的清晰度>=1280X720 正常分辨率
            EN_S_TURN_VIP = 17,                                    // 转VIP服务
            EN_S_MOTION = 18,                                      // 移动侦测
            EN_S_FHD = 19,                                         // FHD 全高清 1920X1080 对应清晰度类型 ON_RVS_DEFINITION_HD_1920_1080  = 8,			        // 全高清，1920X1080 
            EN_S_LIGHT = 20,                                       // 小夜灯 = 20
            EN_S_4MP = 24,                                         // 2K 606X720 对应清晰度类型 EN_RVS_DEFINITION_HD_4MP = 16 ,		// 4 百万 
            EN_S_4K = 26,                                          // 4K 3840X2160 对应清晰度类型 EN_RVS_DEFINITION_HD_4K  = 32,		        // 4K 
            EN_S_SOUND = 28,                                       // 声音侦测
            EN_S_NOTICE = 30,                                      // 6.3 新消息音
            EN_S_BEHAVIOR = 32,
            EN_S_INVALID = 65535,                                  // 无效增值服务
        };

        /// <summary>
        /// Object type codes are all even, from 10000 for the default entry up to 10050 for a
        /// person, so they are not contiguous indexes.
        /// </summary>
        public enum EN_RVS_OBJECT_TYPE				// 可识别的物体类型
        {
            EN_CBDT_MOTION_OBJ_DEFAULT = 10000,				// 不是默认侦测范围的物体类型

            EN_CBDT_MOTION_CAR = 10002,						// 汽车		
            EN_CBDT_MOTION_BIKE = 10004,						// 自行车   
            EN_CBDT_MOTION_MOTOR = 10006,						// 摩托车   
            EN_CBDT_MOTION_PLANE = 10008,						// 飞机
            EN_CBDT_MOTION_BUS = 10010,						// 公交
            EN_CBDT_MOTION_TRAIN = 10012,						// 火车
            EN_CBDT_MOTION_TRUNK = 10014,						// 卡车	
            EN_CBDT_MOTION_BOAT = 10016,						// 游艇	
            EN_CBDT_MOTION_TRFFLIGHT = 10018,						// 交通灯	

            EN_CBDT_MOTION_BIRD = 10020,						// 鸟		
            EN_CBDT_MOTION_CAT = 10022,						// 猫		
            EN_CBDT_MOTION_DOG = 10024,						// 狗		
            EN_CBDT_MOTION_HORSE = 10026,						// 马		
            EN_CBDT_MOTION_SHEEP = 10028,						// 绵羊	
            EN_CBDT_MOTION_COW = 10030,						// 奶牛	
            EN_CBDT_MOTION_ELEPHANT = 10032,						// 大象	
            EN_CBDT_MOTION_BEAR = 10034,						// 熊		
            EN_CBDT_MOTION_ZEBRA = 10036,						// 斑马	
            EN_CBDT_MOTION_GIRAFFE = 10038,						// 长颈鹿

            EN_CBDT_MOTION_SUITCASE = 10040,						// 行李箱	
            EN_CBDT_MOTION_WINEGLASS = 10042,						// 酒杯	
            EN_CBDT_MOTION_TV = 10044,						// 电视	
            EN_CBDT_MOTION_LAPTOP = 10046,						// 笔记本	
            EN_CBDT_MOTION_CELL = 10048,						// 手机

            EN_CBDT_MOTION_PERSON = 10050						// 人
        };

        // 异常状态
        private enum EN_RVS_BEHAVIOR_TYPE
        {
            /// <summary>
            /// Private, so callers outside this class cannot use it. The values are 0, 1, 2 and
            /// 255.
            /// </summary>
            EN_RVS_BEHAVIOR_NONE = 0, 												// 正常行为
            EN_RVS_BEHAVIOR_MOVE = 1,												// 移动停止
            EN_RVS_BEHAVIOR_SMOKE = 2, 												// 吸烟行为
            EN_RVS_BEHAVIOR_INVALID = 255, 												// 无效结果
        };

        // 回调类型
        #region DelegateType
        public delegate nint PFUN_GIFOBJECT_CREAT();
        /// <summary>
        /// GIF callback set. The native side gets a handle from the create callback (nint) and
        /// passes an IntPtr handle to write, get-data and destroy; all four come from the GIF
        /// events at RvsSDK_Init time.
        /// </summary>
        public delegate int PFUN_GIFOBJECT_WRITEFRAME(IntPtr hGif, IntPtr ptImange, uint uiLen);
        /// <summary>
        /// The handler returns the finished GIF by writing a pointer into ppGifBuf and its size
        /// into uiLen. The memory behind that pointer has to outlive the handler call, because only
        /// the address crosses the boundary.
        /// </summary>
        public delegate int PFUN_GIFOBJECT_GETGIFDATA(IntPtr hGif, ref IntPtr ppGifBuf, ref uint uiLen);
        public delegate int PFUN_GIFOBJECT_DESTROY(IntPtr hGif);
        /// <summary>
        /// Receives the input list as a raw pointer, plus a count and an output path string.
        /// Reading entries means walking that pointer, for example with Marshal.PtrToStructure for
        /// each ST_RVS_JPG_FILE_INF.
        /// </summary>
        public delegate int PFUN_ON_MERGE_JPGFILE([Out] IntPtr pJpgFileList, uint uiJpgFileCount, [MarshalAs(UnmanagedType.LPStr)] string pucJpgPathOut);
        public delegate void PFUN_AUDIOCOLLECTFLAGNOTIFY(uint iMicId, EN_RVS_STREAMER_MEDIA_COLLECT_FLAG nFlag);
        public delegate void PFUN_VIDEOCOLLECTFLAGNOTIFY(uint uiCammeraId, uint uiStreamId, EN_RVS_STREAMER_VIDEO_TYPE enVideoType, EN_RVS_STREAMER_MEDIA_COLLECT_FLAG nFlag);
        public delegate void PFUN_ONKEYFRAMEREQUIRED(uint uiCammeraId, uint uiStreamId);
        /// <summary>
        /// The handler supplies the frame by setting pucFrameBuf to a pointer. A managed array
        /// would need to be pinned or copied to unmanaged memory so the address stays valid after
        /// return.
        /// </summary>
        public delegate void PFUN_ONGETYUV420FRAME(uint uiCammeraId, uint uiStreamId, ref IntPtr pucFrameBuf);
        /// <summary>
        /// Both the buffer pointer and its length are written back through ref parameters, and the
        /// JPEG type selects which size is wanted. The same lifetime rule as for the YUV frame
        /// applies to the returned buffer.
        /// </summary>
        public delegate void PFUN_ONGETJPEGFRAME(uint uiCammeraId, uint uiStreamId, EN_RVS_STREAMER_JPEG_TYPE enJpegType, ref IntPtr pucFrameBuf, ref int piBufLen);
        /// <summary>
        /// The handler reports four 64-bit sizes for the given record path through ref parameters.
        /// It is registered from SDK_OnGETUSRDISKINF in RvsSDK_Init.
        /// </summary>
        public delegate int PFUN_ONGETUSRDISKINF(string pucRecordPath, ref UInt64 pullUsersetSpace, ref UInt64 pullUsedSpace, ref UInt64 pullFreeSpace, ref UInt64 pullTotalSpace);
        /// <summary>
        /// Encoder lifecycle: create returns a handle (nint), and the encode and free delegates
        /// take an IntPtr handle. These three are registered only by
        /// RVSSDK_Media_SetVideoEncoderCallback.
        /// </summary>
        public delegate nint PFUN_CREATE_VENCODER(UInt32 uiRawTypeIn, UInt32 uiWidth, UInt32 uiHeight);
        /// <summary>
        /// Input and output frames arrive as raw pointers, and the handler reports the encoded
        /// length through puiOutLen. Nothing in the signature bounds the output buffer's size.
        /// </summary>
        public delegate int PFUN_ENCODE_VFRAME(IntPtr hHandle, ref char pucNeedIFrame, [Out] IntPtr pucInFrame, [In][Out] IntPtr pucOutFrame, ref UInt32 puiOutLen);
        public delegate int PFUN_FREE_VENCODER(IntPtr hHandle);
        public delegate int PFUN_ON_AUDIO_DETECT(IntPtr hHandle);
        /// <summary>
        /// Gets a raw pointer with an int length and the sending peer's CID. Copy the bytes, for
        /// example with Marshal.Copy, to keep them as a managed array.
        /// </summary>
        public delegate void PFUN_REVSTREAMDATATOPLAY(IntPtr pucRevData, int iLength, ulong ullPeerCid, EN_RVS_STREAMER_MEDIA_REVDATATYPE enRevDataType);
        public delegate nint PFUN_FACE_CREAT();
        public delegate int PFUN_FACE_DESTROY(IntPtr hHandle);
        /// <summary>
        /// The face trio follows the same create/process/destroy handle pattern, and the process
        /// callback returns bool. It is registered from the three SDK_OnFace events in RvsSDK_Init.
        /// </summary>
        public delegate bool PFUN_FACE_PROCESS(IntPtr hHandle, IntPtr pImageBuff, uint uiHeight, uint uiWidth, uint uiFaceType, byte[] aucName);
        public delegate nint PFUN_OBJECT_CREAT();
        public delegate int PFUN_OBJECT_DESTROY(IntPtr hHandle);
        /// <summary>
        /// The handler writes its detection result into the pointer buffer and the result's length
        /// into puiOutLen.
        /// </summary>
        public delegate bool PFUN_OBJECT_PROCESS(IntPtr hHandle, IntPtr pImageBuff, uint uiHeight, uint uiWidth, [In][Out] IntPtr pucDetectResult, ref UInt32 puiOutLen);
        public delegate int PFUN_RVS_OBJECT_NOTIFY(UInt32 status);
        public delegate nint PFUN_BEHAVIOR_CREAT();
        public delegate int PFUN_BEHAVIOR_DESTROY(IntPtr hHandle);
        public delegate int PFUN_BEHAVIOR_PROCESS(IntPtr hHandle);
        /// <summary>
        /// Signature of the only system callback this class handles itself: the lambda in
        /// _RVS_STREAMER_CALLBACK receives these three values.
        /// </summary>
        public delegate void PFUN_ONLOGINRESULT(EN_RVS_LOGIN_STATE2 enLoginState, uint uiProgressRate, EN_RVS_LOGIN_ERR2 enErrCode);
        /// <summary>
        /// In _RVS_STREAMER_CALLBACK this is wrapped so that a missing subscriber yields 0. With
        /// several subscribers, the value of the last one invoked is returned to native code.
        /// </summary>
        public delegate int PFUN_ON_STREAMER_NOTIFY(EN_RVS_STRAMER_NTF_TYPE ntfType, uint uiStatus);
        public delegate int PFUN_ONMOTIONSWITCHCHANGE(uint uiCammeraId);
        public delegate int PFUN_ON_NOTICE_ADD_MP3(IntPtr pucMp3Id, IntPtr pucMp3Path);
        public delegate int PFUN_ON_NOTICE_DEL_MP3(IntPtr pucMp3Id);
        public delegate int PFUN_ON_NOTICE_SET_MP3(IntPtr pucMp3Id);
        public delegate int PFUN_ON_NOTICE_GET_LIST([Out][In] IntPtr pucData, uint uiLen);
        public delegate int PFUN_ON_NOTICE_BUZZER_TRIGGER(uint uiCamIndex, uint uiMotionType);
        /// <summary>
        /// The ref parameter maps to a single struct at the native pointer, so through this
        /// signature the handler sees only the entry at that address, whatever uiScheduleCount
        /// says.
        /// </summary>
        public delegate int PFUN_ONTIMERECORDSETTINGUPDATE(uint uiCammeraId, uint uiScheduleCount, ref ST_RVS_STREAMER_TIMERECORD_SETTING pstValue);
        public delegate void PFUN_ONUPDATECID(string pucLocalCID);
        public delegate void PFUN_ONDEVICENAMECHANGE(string pucDeviceName);
        public delegate void PFUN_ONUPDATEUSERNAME(string pucUserName, string pucPwd);
        public delegate void PFUN_ONSESSIONSTATECHANGE(ulong ullRemoteCID, EN_RVS_SESSION_STATE enState);
        public delegate void PFUN_ONWATCHSTATECHANGE(ulong ullRemoteCID, uint uiConnectCount);
        public delegate void PFUN_ONBEEPSTATECHANGE(uint uiBeepState);
        public delegate void PFUN_ONALARMRECORDSTATECHANGE(uint uiRecState);
        /// <summary>
        /// Called with the peer CID, camera index, control kind and three signed direction values.
        /// Its field in the command struct stays null in RvsSDK_Init.
        /// </summary>
        public delegate int PFUN_ONPTZMOVECTRL(ulong ullIdCid, uint uiCamIndex, EN_RVS_STREAMER_PTZMOVE_CTRL enPTZMoveCtrl, int iPRDirect, int iTVDirect, int iZFDirect);
        public delegate void PFUN_ONEMAILSETTING(bool bEnableEmail, string pucEmailAddr);
        public delegate void PFUN_ONSWITCHALARMOUT(bool bEnableAlarmOut, uint AlarmOutIndex);
        public delegate void PFUN_ONGETLOCALTIME(ref int ibsync, ref int iZone, string pucDatetime);
        public delegate void PFUN_ONSETLOCALTIME(int ibsync, int iZone, string pucDatetime);
        /// <summary>
        /// Both sizes are out parameters, so a handler must assign each one before it returns.
        /// </summary>
        public delegate void PFUN_ONGETSDCARDINFO(out int piTotalSize, out int piFreeSize);
        public delegate void PFUN_ONFORMATSDCARD();
        public delegate void PFUN_ONSWITCHTORCH();
        public delegate void PFUN_ONSETWIFI(string pucSSID, string pucPwd, int cMode, int EncrptyType);
        public delegate void PFUN_ONGETWIFISTATUS(ref int puiWifiStatus);
        /// <summary>
        /// Data passes through as a pointer and a uint length. This is the one command callback,
        /// besides the MP3 notices, that RvsSDK_Init registers, from SDK_OnRecvData.
        /// </summary>
        public delegate void PFUN_ONRECVDATA(ulong ullidCid, IntPtr pucData, uint uiLen);
        public delegate void PFUN_ONCAMERAROTATE(ulong ullPeerCID, uint uiCamIndex, uint uiRotateType);
        public delegate void PFUN_ONMOTIONCONTROLVDIRECTION(int iVPoint, int iRPoint, int iFPoint);
        /// <summary>
        /// Start and stop notifications for motion detection take no arguments and return int. Both
        /// fields stay null in the struct this class registers.
        /// </summary>
        public delegate int PFUN_ONMOTIONDETECT_START();
        public delegate int PFUN_ONMOTIONDETECT_STOP();
        #endregion

        #region DelegateMethod
        /// <summary>
        /// Each event except SDK_OnLoginResult and SDK_OnStreamerNotify is read once, as a delegate
        /// value, at the moment a setter passes it to native code. Handlers added afterwards are
        /// not seen until that setter runs again. The two exceptions are invoked through lambdas at
        /// call time, so they can be subscribed at any point.
        /// </summary>
        public static event PFUN_ONLOGINRESULT SDK_OnLoginResult;
        public static event PFUN_ON_MERGE_JPGFILE SDK_OnMergeJPGFILE;
        public static event PFUN_GIFOBJECT_CREAT SDK_OnGIFOBJECT_CREAT;
        public static event PFUN_GIFOBJECT_WRITEFRAME SDK_OnGIFOBJECT_WRITEFRAME;
        public static event PFUN_GIFOBJECT_GETGIFDATA SDK_OnGIFOBJECT_GETGIFDATA;
        public static event PFUN_GIFOBJECT_DESTROY SDK_OnGIFOBJECT_DESTROY;
        public static event PFUN_VIDEOCOLLECTFLAGNOTIFY SDK_OnVIDEOCOLLECTFLAGNOTIFY;
        public static event PFUN_AUDIOCOLLECTFLAGNOTIFY SDK_OnAUDIOCOLLECTFLAGNOTIFY;
        public static event PFUN_ONKEYFRAMEREQUIRED SDK_OnKeyFrameRequired;
        public static event PFUN_ONGETJPEGFRAME SDK_OnGetJPEGFRAME;
        public static event PFUN_ONGETYUV420FRAME SDK_OnGetYUV420Frame;
        public static event PFUN_ONGETUSRDISKINF SDK_OnGETUSRDISKINF;
        public static event PFUN_CREATE_VENCODER SDK_OnCreateVENCODER;
        public static event PFUN_ENCODE_VFRAME SDK_OnEncodeVFRAME;
        public static event PFUN_FREE_VENCODER SDK_OnFreeVENCODER;
        public static event PFUN_ON_AUDIO_DETECT SDK_OnAudioDetect;
        /// <summary>
        /// Registered only as the audio receive callback. The video receive slot is set to null in
        /// RvsSDK_Init.
        /// </summary>
        public static event PFUN_REVSTREAMDATATOPLAY SDK_OnRevSTREAMDATOPLAY;
        public static event PFUN_ONRECVDATA SDK_OnRecvData;
        public static event PFUN_ON_STREAMER_NOTIFY SDK_OnStreamerNotify;
        public static event PFUN_FACE_CREAT SDK_OnFaceCREAT;
        public static event PFUN_FACE_DESTROY SDK_OnFaceDestroy;
        public static event PFUN_FACE_PROCESS SDK_OnFaceProcess;
        public static event PFUN_OBJECT_CREAT SDK_OnObjectCREAT;
        public static event PFUN_OBJECT_DESTROY SDK_OnObjectDestroy;
        public static event PFUN_OBJECT_PROCESS SDK_OnObjectProcess;
        public static event PFUN_RVS_OBJECT_NOTIFY SDK_OnRVS_OBJECT_NOTIFY;
        public static event PFUN_BEHAVIOR_CREAT SDK_OnBEHAVIOR_CREAT;
        public static event PFUN_BEHAVIOR_DESTROY SDK_OnBEHAVIOR_DESTROY;
        public static event PFUN_BEHAVIOR_PROCESS SDK_OnBEHAVIOR_PROCESS;
        public static event PFUN_ONMOTIONSWITCHCHANGE SDK_OnMotionSwitchChange;
        public static event PFUN_ON_NOTICE_ADD_MP3 SDK_OnNoticeAddMP3SDK;
        public static event PFUN_ON_NOTICE_DEL_MP3 SDK_OnNoticeDelMP3SDK;
        public static event PFUN_ON_NOTICE_SET_MP3 SDK_OnNoticeSetMP3SDK;
        public static event PFUN_ON_NOTICE_GET_LIST SDK_OnNoticeGetListSDK;
        public static event PFUN_ON_NOTICE_BUZZER_TRIGGER SDK_OnNoticeBUZZER_TRIGGER;
        public static event PFUN_ONTIMERECORDSETTINGUPDATE SDK_OnTimerECORDSETTINGUPDATE;
        #endregion
        /// <summary>
        /// Set from the pucSymbol argument in RvsSDK_Init. On the first connection the login lambda
        /// names the device from the CID only when this is null or empty.
        /// </summary>
        public static string PUCSymbol
        {
            get;
            set;
        }
        //平台下发
        public static string AppID
        {
            // Set from pucAppID in RvsSDK_Init and not otherwise read in this class.
            get;
            set;
        } 
        /// <summary>
        /// Starts true, then RvsSDK_Init replaces it with whether Rvs_Streamer_GetCID returned 0.
        /// The login lambda clears it after one-time setup, so that setup runs at most once per
        /// process unless RvsSDK_Init resets it.
        /// </summary>
        public static bool IsFirRun
        {
            get;
            private set;
        } = true;
        /// <summary>
        /// Prefix for the generated device name. RvsSDK_Init overwrites it with os_Name, so
        /// "Windows" is used only if the login lambda runs before that assignment.
        /// </summary>
        private static string OS_Name = "Windows";
        /// <summary>
        /// A static initializer builds this struct, so the two lambdas exist before RvsSDK_Init
        /// passes the struct by value to Rvs_Streamer_SetCallback. This static field keeps those
        /// delegates referenced afterwards.
        /// </summary>
        private static ST_RVS_STREAMER_CALLBACK _RVS_STREAMER_CALLBACK = new ST_RVS_STREAMER_CALLBACK
        {
            pfunLoginResult = (enLoginState, uiProgressRate, enErrCode) =>
            {
                // Subscribers are notified before the first-run setup below, so on the first
                // CONNED they run before the device name and credentials are set.
                SDK_OnLoginResult?.Invoke(enLoginState, uiProgressRate, enErrCode);
                switch (enLoginState)
                {
                    case EN_RVS_LOGIN_STATE2.E_RVS_LOGIN_STATE_CONNED:
                        {
                            // True only when RvsSDK_Init found no CID and no earlier CONNED has
                            // completed the setup. Later connections skip the block.
                            if (IsFirRun)
                            {
                                // A caller-supplied symbol suppresses automatic naming. Record
                                // initialisation and credential generation still run.
                                if (string.IsNullOrEmpty(PUCSymbol))
                                {
                                    // Worked example: a CID of 123456789 gives the decimal string
                                    // "123456789", whose last four characters are "6789". With
                                    // OS_Name "Windows" the device name becomes "Windows6789". A
                                    // CID of 0 leaves the name unset.
                                    ulong cid = Rvs_Streamer_GetCID();
                                    if (cid!=0)
                                        Rvs_Streamer_SetDeviceName($"{OS_Name}{cid.ToString().Substring(cid.ToString().Length - 4)}");
                                }
                                // Runs once here, on the first successful connection, rather than
                                // in RvsSDK_Init.
                                Rvs_Streamer_Media_InitRecord();
                                // Random.Next upper bounds are exclusive, so the user name is
                                // "user100" to "user998" and the password is six digits from
                                // 100000 to 999998. The password comes from the cryptographic
                                // generator and the suffix from Random.Shared.
                                Rvs_Streamer_SetUserNameAndPwd($"user{Random.Shared.Next(100, 999)}", $"{RandomNumberGenerator.GetInt32(100000, 999999)}");
                                // Cleared last, so if any call above throws, the flag stays true
                                // and the setup is tried again on the next CONNED.
                                IsFirRun = false;
                            }
                            break;
                        }
                    default:
                        {
                            break;
                        }

                }

            },
            pfunOnStreamerNotify = (ntfType, uiStatus) => SDK_OnStreamerNotify?.Invoke(ntfType, uiStatus) ?? 0,
        };
        /// <summary>
        /// Initialisation order matters here. The native library is initialised first, then
        /// capacity is set, and IsFirRun is computed before any callback is registered. Each native
        /// setter receives the event delegates as they are right now, so subscribe handlers before
        /// calling. Return codes from the native calls are ignored.
        /// </summary>
        public static void RvsSDK_Init(string pucWorkPath, string pucCachePath, string pucAppVersion,
           string pucCompanyID, string pucCompanyKey, string pucAppID, string pucLicense, string pucSymbol, string recordPath, 
            string os_Name, bool isEnableOV = true )
        {
            // Stored before Rvs_Streamer_Init so the login lambda sees the caller's name prefix.
            OS_Name = os_Name;
            AppID = pucAppID;
            // The first native call. Every setter below depends on it, and its int result is
            // discarded.
            Rvs_Streamer_Init(pucWorkPath, pucCachePath, pucAppVersion,
            pucCompanyID, pucCompanyKey, pucAppID, pucLicense, pucSymbol);
            // Fixed capability profile: echo cancellation and sound and face detection on,
            // vibration detection off, run mode 3 and record mode 2. Only object and behavior
            // detection follow isEnableOV, becoming 1 when it is true and 0 otherwise.
            _RVS_STREAMER_CAPACITY = new ST_RVS_STREAMER_CAPACITY
            {
                uiEchoCancelMode = 1,
                uiRecordMode = 2,
                uiRunMode = 3,
                uiTimeZoneMode = 0,
                uiWlanMode = 0,
                uiSoundDetect = 1,
                uiBehavior = (isEnableOV ? 1u : 0),
                uiFaceDetect = 1,
                uiObjectDetect = (isEnableOV ? 1u : 0),
                uiVibrationDetect = 0
            };
            // Only audio reception is wired. A null video delegate reaches native code as a null
            // function pointer.
            _RVS_STREAMER_MEDIA_REVSTREAMCALLBACK = new ST_RVS_STREAMER_MEDIA_REVSTREAMCALLBACK
            {
                pfunOnRevAudioDataRecv = SDK_OnRevSTREAMDATOPLAY,
                pfunOnRevVideoDataRecv = null
            };
            // Five of the sixteen command delegates are filled, and the rest remain null.
            _RVS_STREAMER_CMD_CALLBACK = new ST_RVS_STREAMER_CMD_CALLBACK
            {
                pfunOnRecvData = SDK_OnRecvData,
                pfunNoticeAddMp3 = SDK_OnNoticeAddMP3SDK,
                pfunNoticeDelMp3 = SDK_OnNoticeDelMP3SDK,
                pfunNoticeGetMp3List = SDK_OnNoticeGetListSDK,
                pfunNoticeSetMp3 = SDK_OnNoticeSetMP3SDK
            };
            // Built here, but passed to native code only near the end of this method.
            _RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK = new ST_RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK
            {
                pfunOnBuzzerTrigger = SDK_OnNoticeBUZZER_TRIGGER
            };
            // Passed by ref to the static field, after the capacity struct is fully built.
            Rvs_Streamer_SetCapacity(ref _RVS_STREAMER_CAPACITY);
            PUCSymbol = pucSymbol;
            // Read after Rvs_Streamer_Init, so a CID already known to the library makes this false
            // and skips first-run naming and credentials.
            IsFirRun = (Rvs_Streamer_GetCID() == 0);
            // Passed by value, so native code gets a copy of the struct. The static field still
            // holds the same two lambdas.
            Rvs_Streamer_SetCallback(_RVS_STREAMER_CALLBACK);
            // Converted to an ANSI string as declared. The record path is set before the disk-info
            // callback that reports on it.
            Rvs_Streamer_SetRecordPath(recordPath);
            Rvs_Streamer_Media_SetOnUsrGetDiskInfCallback(SDK_OnGETUSRDISKINF);
            Rvs_Streamer_Media_SetAudioDetectCallback(SDK_OnAudioDetect);
            // Registers the audio-only receive struct built above.
            Rvs_Streamer_Media_SetRevCallback(ref _RVS_STREAMER_MEDIA_REVSTREAMCALLBACK);
            Rvs_Streamer_Cmd_SetCallback(ref _RVS_STREAMER_CMD_CALLBACK);
            // The face, object and behavior setters each take a create, process and destroy trio.
            // Note the differing argument order: process comes second, destroy third.
            Rvs_Streamer_SetFaceFuns(SDK_OnFaceCREAT, SDK_OnFaceProcess, SDK_OnFaceDestroy);
            Rvs_Streamer_SetObjectDetectFuns(SDK_OnObjectCREAT, SDK_OnObjectProcess, SDK_OnObjectDestroy);
            Rvs_Streamer_SetObjectDetectStatusFuns(SDK_OnRVS_OBJECT_NOTIFY);
            Rvs_Streamer_SetBehaviorDetectFuns(SDK_OnBEHAVIOR_CREAT, SDK_OnBEHAVIOR_PROCESS, SDK_OnBEHAVIOR_DESTROY);
            // A null SDK_OnMergeJPGFILE here passes a null function pointer, and the same holds
            // for every event handed over in this method.
            Rvs_Streamer_SetJpgMergeFuns(SDK_OnMergeJPGFILE);
            Rvs_Streamer_SetGifObjectFuns(SDK_OnGIFOBJECT_CREAT, SDK_OnGIFOBJECT_WRITEFRAME, SDK_OnGIFOBJECT_GETGIFDATA, SDK_OnGIFOBJECT_DESTROY);
            Rvs_Streamer_Media_SetMotionDetectSwitchCallback(SDK_OnMotionSwitchChange);
            // Passes the motion struct by value, with only its buzzer field set.
            Rvs_Streamer_SetMediaMotionStatusFuns(_RVS_STREAMER_MEDIA_MOTIONDETECTCALLBACK);
            // The last registration in the method. It hands over whatever
            // SDK_OnTimerECORDSETTINGUPDATE holds at this point.
            Rvs_Streamer_Media_SetRecordSettingsCallback(SDK_OnTimerECORDSETTINGUPDATE);
        }

        /// <summary>
        /// Configures media and then starts transmission. Video setup runs only when isCameraopen
        /// is true and audio setup only when isMicrophoneopen is true, and both default to false.
        /// Whatever the flags, the capture callbacks are registered and Rvs_Streamer_Media_Start is
        /// called, so media settings must be complete before this call.
        /// </summary>
        public static void RVSSDK_Media_Init(uint width,uint height, uint supportResolution,bool isCameraopen=false, bool isMicrophoneopen = false) { 
            // With the flag false, no camera count or stream properties are sent before media
            // starts.
            if (isCameraopen) 
            {
                RVSSDK_Media_SetVideo(width,height, supportResolution);
            }
            if (isMicrophoneopen) 
            {
                RVSSDK_Media_SetAudio();
            }
            // Filled from the five capture events as they stand now; handlers subscribed later are
            // not seen.
            _RVS_STREAMER_MEDIA_AVCALLBACK = new ST_RVS_STREAMER_MEDIA_AVCALLBACK
            {
                pfunVCollectFlagNotify = SDK_OnVIDEOCOLLECTFLAGNOTIFY,
                pfunACollectFlagNotify = SDK_OnAUDIOCOLLECTFLAGNOTIFY,
                pfunOnKeyFrameRequired = SDK_OnKeyFrameRequired,
                pfunOnGetOneJpegFrame = SDK_OnGetJPEGFRAME,
                pfunOnGetOneYUV420Frame = SDK_OnGetYUV420Frame
            };
            // Capture callbacks are registered before the start call, so the library has them when
            // transmission begins.
            Rvs_Streamer_Media_SetAVCallback(ref _RVS_STREAMER_MEDIA_AVCALLBACK);
            // Media_Start is the last step, which places the stream property change in
            // RVSSDK_Media_SetVideo ahead of it, as that API's comment requires.
            Rvs_Streamer_Media_Start();
        }

        /// <summary>
        /// Configures exactly one camera (index 0) with one stream (index 0), using H264 at the
        /// given size. Every other field of the stream info is left at 0.
        /// </summary>
        public static void RVSSDK_Media_SetVideo(uint width,uint height,uint supportResolution) 
        {
            // 设置摄像机个数
            Rvs_Streamer_Media_SetCameraCount(1);
            // 设置摄像机码流的个数
            Rvs_Streamer_Media_SetCameraStreamCount(0, 1);
            // 设置第一个码流的属性
            _RVS_STREAMER_CAMERASTREAM_INFO = new ST_RVS_STREAMER_CAMERASTREAM_INFO
            {
                enVideoType = (uint)EN_RVS_STREAMER_VIDEO_TYPE.E_RVS_STREAMER_VIDEO_TYPE_H264,
                uiHeight = height,		//  480
                uiWidth =  width,			//  640
            };
            // All four capability modes are 0. Per the field comments this means PTZ control,
            // torch, rotation and unicast.
            _RVS_CAMERA_CAPACITY = new ST_RVS_CAMERA_CAPACITY
            {
                uiPTZMoveMode = 0, 
                uiRotateMode = 0, 
                uiTorchMode = 0,    
                uiStreamMode = 0, 
                uiDefinition =  supportResolution
            };
            // Sets stream 0's properties only after the camera and stream counts have been set, so
            // index 0 is within the declared counts.
            Rvs_Streamer_Media_SetCameraStreamProperty(0, 0, ref _RVS_STREAMER_CAMERASTREAM_INFO);
            // Capacity for camera 0, including the caller's resolution value, is sent after the
            // stream property.
            Rvs_Streamer_Media_SetCameraCapacity(0, ref _RVS_CAMERA_CAPACITY);
            // Sends the same stream info again through the runtime-change API. Inside
            // RVSSDK_Media_Init this happens before Rvs_Streamer_Media_Start.
            Rvs_Streamer_Media_ChangeCameraStreamProperty(0, 0, ref _RVS_STREAMER_CAMERASTREAM_INFO);
        }

        /// <summary>
        /// Declares one microphone (index 0) as AAC, 8000 Hz, mono, 16-bit. It is called from
        /// RVSSDK_Media_Init only when isMicrophoneopen is true.
        /// </summary>
        public static void RVSSDK_Media_SetAudio() 
        {
            // 设置麦克风个数
            Rvs_Streamer_Media_SetMicCount(1);
            // 设置麦克风的属性
            _RVS_STREAMER_MIC_INFO = new ST_RVS_STREAMER_MIC_INFO
            {
                enAudioType = (uint)EN_RVS_STREAMER_AUDIO_TYPE.E_RVS_STREAMER_AUDIO_TYPE_AAC,
                uiSampleRate = 8000,
                uiChannel = 1,               // single 
                uiDepth = 16                 // 16 或者 8
            };
            // Mic index 0 is valid because the count was set to 1 just above. The struct is passed
            // by ref to the static field.
            Rvs_Streamer_Media_SetMicProperty(0, ref _RVS_STREAMER_MIC_INFO); 
        }

        /// <summary>
        /// Registers the three encoder events as they stand now. It is not called by RvsSDK_Init or
        /// RVSSDK_Media_Init, so callers decide when, and whether, to install it.
        /// </summary>
        public static void RVSSDK_Media_SetVideoEncoderCallback()
        {
            Rvs_Streamer_Media_SetVideoEncoderCallback(SDK_OnCreateVENCODER, SDK_OnEncodeVFRAME, SDK_OnFreeVENCODER);
        }
    }
}
