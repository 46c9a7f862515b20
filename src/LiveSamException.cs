/*
 * Turns error codes into user-facing text and wraps non-status codes in an exception.
 * OnlyEnum2String picks a language from Config.Language or the thread's UI culture and tries the
 * English or Simplified Chinese table. Anything those tables do not cover drops through to the
 * Korean table, and the method returns null when no table has the code. Enum2String replaces that
 * null with the enum member name, and LiveSamException.ToString uses the result for the first line
 * of its text. IsLogout and IsStatus classify codes by numeric range, and the exception
 * constructor uses IsStatus to refuse codes that are not errors.
 */
using System;
using System.Globalization;
using System.Threading;

namespace LansaLin
{
    /// <summary>
    /// Extension methods on LIVE_SAM_ERROR_CODE, so calls read as code.IsLogout() or
    /// code.Enum2String().
    /// </summary>
    static class LiveSamErrorCodeExtension
    {
		/// <summary>
		/// True when the code's numeric value lies between LOGOUT_NO_MSG and
		/// LOGOUT_LOCAL_DISCONNECTED inclusive, so any member whose value falls in that span counts
		/// as a logout; adding logout codes outside it means moving the bounds.
		/// </summary>
		public static bool IsLogout(this LIVE_SAM_ERROR_CODE ErrorCode)
		{
            return ErrorCode >= LIVE_SAM_ERROR_CODE.LOGOUT_NO_MSG && ErrorCode <= LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED;
		}

		/// <summary>
		/// The same inclusive range test, from WHISPER_SEND_START to WHISPER_RECVING_START; these
		/// two bound codes have no text in any table below, so they come out as their enum names.
		/// </summary>
		public static bool IsStatus(this LIVE_SAM_ERROR_CODE ErrorCode)
		{
            return ErrorCode >= LIVE_SAM_ERROR_CODE.WHISPER_SEND_START && ErrorCode <= LIVE_SAM_ERROR_CODE.WHISPER_RECVING_START;
		}

		/// <summary>
		/// Returns null rather than the enum name when no table matches, leaving that fallback to
		/// Enum2String.
		/// </summary>
		private static string OnlyEnum2String(this LIVE_SAM_ERROR_CODE ErrorCode) 
		{			
			// Stays empty unless the culture name matches one of the two supported tables, which
			// routes every code to the Korean switch.
			string language = string.Empty;
			
			// A non-empty Config.Language overrides the thread's UI culture, and the change stays
			// on the current thread after this method returns.
			if (0 < Config.Language.Length) {
				// A culture name that CultureInfo does not recognize makes this constructor throw,
				// and the exception leaves the method.
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(Config.Language); 
			}

			// The culture name must match exactly, so "en-US" or "zh-CN" selects neither branch,
			// language stays empty and only the Korean table is consulted.
			if (Thread.CurrentThread.CurrentUICulture.ToString() == "en") {
				language = "en"; 
			} else if (Thread.CurrentThread.CurrentUICulture.ToString() == "zh-Hans") {
				language = "zh-Hans";  
			}

			// Each language table returns on a match; a break means there is no text here and
			// falls to the default table below.
			if (language == "en") { 
				switch (ErrorCode) {
					case LIVE_SAM_ERROR_CODE.OK:														return "The operation completed successfully";
					case LIVE_SAM_ERROR_CODE.UNKNOWN_ERROR:												return "The error code is not recognized";
					case LIVE_SAM_ERROR_CODE.NOT_FOR_EXCEPTION:											return "Incorrect error code";			   
					case LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT:										return "The execution argument is invalid";  
					case LIVE_SAM_ERROR_CODE.WRONG_VERSION:												return "Incorrect version";            
					case LIVE_SAM_ERROR_CODE.CONNECT_FAILED:											return "The connection is failed"; 
					case LIVE_SAM_ERROR_CODE.AFTER_INSTALL_NO_ARGUMENT:									return "Excute program again";    
					case LIVE_SAM_ERROR_CODE.RECORDER_DISABLED:											return "The function is not allowed";		
					case LIVE_SAM_ERROR_CODE.DB_WRONG_USER_PASSWORD:									return "The password is invaild";
					case LIVE_SAM_ERROR_CODE.LOGOUT_NO_MSG:												return "Logout successfully";
					case LIVE_SAM_ERROR_CODE.LOGOUT_KICKED:												return "Logout_expelled";
					case LIVE_SAM_ERROR_CODE.LOGOUT_DUPLICATED:											return "Logout_duplicated user";
					case LIVE_SAM_ERROR_CODE.LOGOUT_CLOSED:												return "Logout_lecture is closed";
					case LIVE_SAM_ERROR_CODE.LOGOUT_INVALID_TEACHER:									return "Logout_no permission";
					case LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED:									return "Logout_disconnected"; 
					case LIVE_SAM_ERROR_CODE.NOT_TO_SELF:												return "Can not apply to yourself";
					case LIVE_SAM_ERROR_CODE.TARGET_NOT_CONNECTED:										return "The user is not exist";
					case LIVE_SAM_ERROR_CODE.TARGET_ALREADY_CASTER:										return "The user has permission already";
					case LIVE_SAM_ERROR_CODE.TARGET_NOT_CASTER:											return "The user has no permission";
					case LIVE_SAM_ERROR_CODE.CHAT_DISABLED:												return "The chat function is disabled";
					case LIVE_SAM_ERROR_CODE.WHISPER_DISABLED:											return "The whisper function is disabled";
					case LIVE_SAM_ERROR_CODE.CHAT_NOT_ALLOWED:											return "Chat is not allowed";
					case LIVE_SAM_ERROR_CODE.WHISPER_NOT_ALLOWED:										return "Whisper is not allowed";
					case LIVE_SAM_ERROR_CODE.WHISPER_REFUSED:											return "The user refused whisper";
					case LIVE_SAM_ERROR_CODE.CASTER_IS_FULL:											return "Permission is full";
					case LIVE_SAM_ERROR_CODE.AUDIO_DEVICE_LOST:											return "Audio device is removed";
					// These four have no English text yet, so they break out to the Korean message.
					case LIVE_SAM_ERROR_CODE.NUM_GEN_FULL:												break;
					case LIVE_SAM_ERROR_CODE.NOT_VOD_FILE:												break;
					case LIVE_SAM_ERROR_CODE.VOD_OLD_VERSION:											break;
					case LIVE_SAM_ERROR_CODE.NOT_FOUND_VOD_FILE:										break;
					case LIVE_SAM_ERROR_CODE.CHAT_ENABLED:												return "The chat function is enabled";
					case LIVE_SAM_ERROR_CODE.TEACHER_INVAILD_USER:										return "The user can not be privileged";
					// Codes missing from the English table leave the switch and reach the Korean
					// table after the if-else.
					default: break;
				}			  
			} else if (language == "zh-Hans") { 
				switch (ErrorCode) {
					case LIVE_SAM_ERROR_CODE.OK:														return "正常";
					case LIVE_SAM_ERROR_CODE.UNKNOWN_ERROR:												return "发生无法识别的错误";
					case LIVE_SAM_ERROR_CODE.NOT_FOR_EXCEPTION:											return "无法使用的错误码";			  
					case LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT:										return "请您在LiveSam网站上执行";  
					case LIVE_SAM_ERROR_CODE.WRONG_VERSION:												return "版本错误";           
					case LIVE_SAM_ERROR_CODE.CONNECT_FAILED:											return "无法连接服务器"; 
					case LIVE_SAM_ERROR_CODE.AFTER_INSTALL_NO_ARGUMENT:									return "请您重新启动软件";    
					case LIVE_SAM_ERROR_CODE.RECORDER_DISABLED:											return "录像功能被禁止了";		
					case LIVE_SAM_ERROR_CODE.DB_WRONG_USER_PASSWORD:									return "密码错误";
					case LIVE_SAM_ERROR_CODE.LOGOUT_NO_MSG:												return "注销-正常";
					case LIVE_SAM_ERROR_CODE.LOGOUT_KICKED:												return "注销-被踢出了";
					case LIVE_SAM_ERROR_CODE.LOGOUT_DUPLICATED:											return "注销-重复注销";
					case LIVE_SAM_ERROR_CODE.LOGOUT_CLOSED:												return "注销-结束教课";
					case LIVE_SAM_ERROR_CODE.LOGOUT_INVALID_TEACHER:									return "注销-没有权限";
					case LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED:									return "注销-断线"; 
					case LIVE_SAM_ERROR_CODE.NOT_TO_SELF:												return "无法向自己执行";
					case LIVE_SAM_ERROR_CODE.TARGET_NOT_CONNECTED:										return "此用户不在线";
					case LIVE_SAM_ERROR_CODE.TARGET_ALREADY_CASTER:										return "此用户已有播放权限";
					case LIVE_SAM_ERROR_CODE.TARGET_NOT_CASTER:											return "此用户灭有播放权限";
					case LIVE_SAM_ERROR_CODE.CHAT_DISABLED:												return "网聊功能还没激活";
					case LIVE_SAM_ERROR_CODE.WHISPER_DISABLED:											return "耳语功能还没激活";
					case LIVE_SAM_ERROR_CODE.CHAT_NOT_ALLOWED:											return "网聊功能被禁止";
					case LIVE_SAM_ERROR_CODE.WHISPER_NOT_ALLOWED:										return "耳语功能被禁止";
					case LIVE_SAM_ERROR_CODE.WHISPER_REFUSED:											return "对方在拒绝耳语状态";
					case LIVE_SAM_ERROR_CODE.CASTER_IS_FULL:											return "播放权限已满";
					case LIVE_SAM_ERROR_CODE.AUDIO_DEVICE_LOST:											return "音频设备被删除";
					case LIVE_SAM_ERROR_CODE.CHAT_ENABLED:												return "网聊功能已激活了";
					case LIVE_SAM_ERROR_CODE.TEACHER_INVAILD_USER:										return "向此用户无法交出讲课权限";
					default: break;
				}
			}

			// Default table, reached when no language matched or the chosen table lacked the code;
			// it alone covers the manager, lecture and DB codes, and with no default case an
			// unmatched code continues to the null return.
			switch (ErrorCode) {
				case LIVE_SAM_ERROR_CODE.OK:																return "정상";
				case LIVE_SAM_ERROR_CODE.UNKNOWN_ERROR:													return "확인할 수 없는 에러가 발생하였습니다.";
				case LIVE_SAM_ERROR_CODE.NOT_FOR_EXCEPTION:												return "사용할 수 없는 에러코드 값입니다.";			  
				case LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT:										return "LiveSam 웹을 통해서 실행시켜 주세요.";  
				case LIVE_SAM_ERROR_CODE.WRONG_VERSION:													return "다른 버젼을 사용하고 있습니다.";           
				case LIVE_SAM_ERROR_CODE.CONNECT_FAILED:												return "서버 연결에 실패하였습니다."; 
				case LIVE_SAM_ERROR_CODE.AFTER_INSTALL_NO_ARGUMENT:										return "실행 링크를 클릭하여, 다시 실행시켜 주세요.";    
				case LIVE_SAM_ERROR_CODE.RECORDER_DISABLED:												return "녹화 기능이 금지되었습니다.";
				// The embedded \n splits this message over two lines when shown.
				case LIVE_SAM_ERROR_CODE.UPDATE_EXECUTE_ERROR:											return "업데이트 프로그램을 실행할 수 없습니다. \n보안프로그램을 잠시 끄거나, 설치 파일을 받아서 설치해주세요.";
				case LIVE_SAM_ERROR_CODE.MANAGER_UNKNOWN_ERROR:											return "확인할 수 없는 매니저 서버 에러가 발생했습니다..";
				case LIVE_SAM_ERROR_CODE.MANAGER_INVALID_COMMAND:										return "비정상정인 매니저 서버 명령어입니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_NOT_OPENED:											return "개설되지 않은 강의입니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_ALREADY_OPENED:										return "이미 개설된 강의입니다.";
				case LIVE_SAM_ERROR_CODE.FAILED_TO_OPEN_LECTURE:										return "강의 개설중에 오류가 발생하였습니다.";
				case LIVE_SAM_ERROR_CODE.FAILED_TO_CLOSE_LECTURE_NO_LECTURE:							return "종료하고자 하는 강의가 존재하지 않습니다.";
				case LIVE_SAM_ERROR_CODE.FAILED_TO_START_RECORD:										return "녹화 요청이 실패하였습니다.";
				case LIVE_SAM_ERROR_CODE.CANNOT_MAKE_NEW_LECTURE_SERVER:								return "강의 서버를 생성할 수 없습니다.";
				case LIVE_SAM_ERROR_CODE.CANNOT_FIND_LECTURE_SERVER:									return "강의 서버를 찾을 수 없습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_UNKNOWN_ERROR:									return "강의 생성중 확인할 수 없는 에러가 발생했습니다..";
				case LIVE_SAM_ERROR_CODE.CANNOT_MAKE_NEW_RECORDER:										return "녹화기를 생성할 수 없습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_FAILED_BY_PORT_FULL:								return "서버 포트 할당에 실패하였습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_FAILED_BY_KEY_FULL:								return "서버 키 할당에 실패하였습니다.";
				case LIVE_SAM_ERROR_CODE.SERVER_HAS_NO_SEAT:											return "서버에 할당 접속자 수가 초과되었습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_FAILED_BY_NO_TITLE:								return "강의 제목이 지정되지 않았습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_FAILED_BY_ID_NONE:								return "아이디가 지정되지 않았습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_OPEN_FAILED_BY_NICK_NONE:								return "별명이 지정되지 않았습니다.";
				case LIVE_SAM_ERROR_CODE.LECTURE_UNACTIVE:												return "강의가 비활성 상태입니다.";
				case LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED:											return "매니저 연결이 종료되었습니다.";
				case LIVE_SAM_ERROR_CODE.MANAGER_NOT_CONNECTED:											return "매니저 서버에 연결되지 않았습니다.";
				case LIVE_SAM_ERROR_CODE.LOGIN_UNKNOWN_ERROR:											return "로그인중에 확인할 수 없는 에러가 발생했습니다..";
				case LIVE_SAM_ERROR_CODE.DB_UNKNOWN_ERROR:												return "서버 접속 문제로 방송을 시작할 수 없습니다.(db_error)";
				case LIVE_SAM_ERROR_CODE.DB_NOT_REGISTERED_LECTURE:										return "등록이 되어 있지 않은 강의입니다.";
				case LIVE_SAM_ERROR_CODE.DB_WRONG_USER_PASSWORD:										return "암호가 틀렸습니다.";
				case LIVE_SAM_ERROR_CODE.DB_PARSING_FAILED:												return "DB로 부터의 응답값을 해석할 수 없습니다.";
				case LIVE_SAM_ERROR_CODE.DB_LECTURE_REGISTER_FAILED:									return "강의 등록중 에러가 발생하였습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_LOG_REGISTER_FAILED:									return "사용자 등록중 에러가 발생하였습니다.";
				case LIVE_SAM_ERROR_CODE.DB_INVALID_LECTURE_RECORD:										return "강의 내용이 정상적이지 않습니다.";
				case LIVE_SAM_ERROR_CODE.DB_INVALID_USER_RECORD:										return "사용자 내용이 정상적이지 않습니다.";
				case LIVE_SAM_ERROR_CODE.DB_FAIL_VOD_RECORD:											return "VOD 저장에 실패했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_QUERY_ERROR:												return "쿼리 실행에 실패했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_LECTURE_REGIST_FAILED:										return "강의 등록에 실패했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_REGIST_FAILED:											return "사용자 등록에 실패했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_GETINFO_FAILED:										return "사용자 정보를 가져오기 못했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_LECTURE_OPEN_FAILED:										return "강좌 개설 정보를 저장하지 못했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_LECTURE_CLOSE_FAILED:										return "강좌 종료 정보를 저장하지 못했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_GETIN_FAILED:											return "사옹자 참여 정보를 저장하지 못했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_GETOUT_FAILED:											return "사용자 퇴장 정보를 저장하지 못했습니다.";
				case LIVE_SAM_ERROR_CODE.DB_LECTURE_COUNT_OVER:											return "개설할 수 있는 강의 수가 초과되었습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_COUNT_OVER:											return "입장할 수 있는 사용자의 수가 초과되었습니다.";
				case LIVE_SAM_ERROR_CODE.DB_USER_IN_LECTURE_OVER:										return "강의에 입장할 수 있는 사용자 수가 초과되었습니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_NO_MSG:													return "정상적으로 로그아웃되었습니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_KICKED:													return "강퇴되었습니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_DUPLICATED:												return "중복된 사용자가 로그인하였습니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_CLOSED:													return "강의가 종료되었습니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_INVALID_TEACHER:										return "허용되지 않은 권한입니다.";
				case LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED:										return "서버 연결이 해제되었습니다.";
				case LIVE_SAM_ERROR_CODE.CHAT_UNKNOWN_ERROR:											return "확인할 수 없는 에러가 발생했습니다..";
				case LIVE_SAM_ERROR_CODE.CHAT_INVALID_FORMAT:											return "명령어 형식이 올바르지 않습니다.";
				case LIVE_SAM_ERROR_CODE.NOT_TO_SELF:													return "자신에게 실행할 수 없습니다.";
				case LIVE_SAM_ERROR_CODE.TARGET_NOT_CONNECTED:											return "해당 사용자가 접속하지 않았습니다.";
				case LIVE_SAM_ERROR_CODE.TARGET_ALREADY_CASTER:											return "해당 사용자가 이미 방송권한을 가지고 있습니다.";
				case LIVE_SAM_ERROR_CODE.TARGET_NOT_CASTER:												return "해당 사용자가 방송권한을 가지고 있지 않습니다.";
				case LIVE_SAM_ERROR_CODE.CHAT_DISABLED:													return "채팅이 비활성화 상태입니다.";
				case LIVE_SAM_ERROR_CODE.WHISPER_DISABLED:												return "귓말이 비활성화 상태입니다.";
				case LIVE_SAM_ERROR_CODE.CHAT_NOT_ALLOWED:												return "채팅 금지상태입니다.";
				case LIVE_SAM_ERROR_CODE.WHISPER_NOT_ALLOWED:											return "귓말 금지상태입니다.";
				case LIVE_SAM_ERROR_CODE.WHISPER_REFUSED:												return "상대방이 귓말 수신상태가 아닙니다.";
				case LIVE_SAM_ERROR_CODE.CASTER_IS_FULL:												return "모든 방송권한이 다 찼습니다.";
				case LIVE_SAM_ERROR_CODE.AUDIO_DEVICE_LOST:												return "오디오 장치가 제거되었습니다.";
				case LIVE_SAM_ERROR_CODE.NUM_GEN_FULL:													return "가용한 숫자 영역이 포화되었습니다.";
				case LIVE_SAM_ERROR_CODE.NOT_VOD_FILE:													return "VOD 파일이 아닙니다.";
				// Uses \r\n line breaks and an escaped backslash, so the folder path displays with
				// single backslashes.
				case LIVE_SAM_ERROR_CODE.VOD_OLD_VERSION:												return "이전 버전의 VOD파일이 저장되어 있습니다.\r\n내문서\\LiveSam\\VOD 폴더 안의 파일을 삭제하고\r\n다시 실행해 주세요.";
				case LIVE_SAM_ERROR_CODE.NOT_FOUND_VOD_FILE:											return "VOD URL이 잘못되었습니다. 파일을 찾을 수 없습니다. ";
				case LIVE_SAM_ERROR_CODE.CHAT_ENABLED:													return "채팅이 활성화 상태입니다.";
				case LIVE_SAM_ERROR_CODE.TEACHER_INVAILD_USER:											return "강사 권한을 넘길 수 없는 사용자입니다.";
			}

			return null;
		}

		/// <summary>
		/// Always returns a non-null string: the table text when one exists, otherwise the member
		/// name from ToString, such as "WHISPER_SEND_START".
		/// </summary>
		public static string Enum2String(this LIVE_SAM_ERROR_CODE ErrorCode)
		{
			String str = OnlyEnum2String (ErrorCode);

			// Null means that no table had the code.
			if (str == null) {
				str = ErrorCode.ToString();
			}

			// A format string of just "{0}" yields str unchanged.
			string str_view = string.Format(

				"{0}"

				, str
			);
       
			return str_view;
		}
    }

    /// <summary>
    /// Carries a LIVE_SAM_ERROR_CODE; subclasses can append detail through GetMoreStr.
    /// </summary>
    class LiveSamException : Exception
    {
	  
        /// <summary>
        /// Set once in the constructor and never OK or a status code on an instance whose
        /// constructor completed.
        /// </summary>
        public readonly LIVE_SAM_ERROR_CODE ErrorCode;
		
        public LiveSamException(LIVE_SAM_ERROR_CODE ErrorCode)
        {
            // OK and the whisper status codes are not failures, so the constructor throws a new
            // exception carrying NOT_FOR_EXCEPTION in place of finishing this one.
            if (ErrorCode == LIVE_SAM_ERROR_CODE.OK || ErrorCode.IsStatus()) {
                throw new LiveSamException(LIVE_SAM_ERROR_CODE.NOT_FOR_EXCEPTION);
            }

            this.ErrorCode = ErrorCode;
        }
		
        public override string ToString()
        {
            // The first line is the namespace-qualified type name, a dash and the quoted
            // Enum2String text, ended by CRLF.
            string str = GetType().FullName + " - \"" + ErrorCode.Enum2String() + "\"\r\n";
            string more_str = GetMoreStr();

            // A null from GetMoreStr adds no line; any other value gets its own CRLF-terminated
            // line.
            if (more_str != null) {
                str += more_str + "\r\n";
            }

            // base.ToString() appends the standard exception text, including the message and stack
            // trace.
            return str + base.ToString();
        }
		
        /// <summary>
        /// Override point for subclasses to add a detail line to ToString; returning null, as here,
        /// adds nothing.
        /// </summary>
        protected virtual string GetMoreStr()
        {
            return null;
        }
    }
}
