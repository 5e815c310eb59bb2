/*
 * Defines integer event identifiers, with negative codes for network, input, resource, orientation
 * and save events, and positive codes for stats, chat, login, map, announcement and animation
 * events.
 */
using UnityEngine;

public class EventCode {
	public const int EVENT_TEST_TEST = 0;

	// Network events
	public const int EVENT_SOCKET_CONNECTED   = -1;
	public const int EVENT_SOCKET_DISCONNECT  = -2;

	/// <summary>
	/// Two separate codes for clicks, one for a single object and one for an array of objects.
	/// </summary>
	public const int EVENT_CLICK_OBJ = -30;
	public const int EVENT_CLICK_OBJ_ARRAY	= -31;
	public const int EVENT_INVOKE_RESULT	= -101;		// INVOKE结束
	public const int EVENT_DRAG_START	= -102;		// 开始拖动
	public const int EVENT_DRAG_END		= -103;		// 结束拖动

	public const int EVENT_REQUEST_RES_OK	= -110;		// 请求资源成功
	public const int EVENT_REQUEST_RES_FAILED	= -111;		// 请求资源失败
	public const int EVENT_REQUEST_OPT_DESC	= -112;		// 请求可选资源描述

	/// <summary>
	/// The -200 range covers device and persistence notifications.
	/// </summary>
	public const int EVENT_SCREENORIENTATION_CHANGED	= -201;
	public const int EVENT_SAVEOK	= -210;

	/// <summary>
	/// Positive codes are grouped in blocks by area, starting with player stats at 1001.
	/// </summary>
	public const int EVENT_HP_CHANGED 	= 1001;
	public const int EVENT_MP_CHANGED 	= 1002;

	public const int EVENT_UPDATE_FAST_ITEM	= 1011;
	public const int EVENT_CHAT_CHANGED	= 1012;
	public const int EVENT_CHAT_SEND = 1013;


	public const int EVENT_CHAT_PRIVATE = 1014;
	public const int EVENT_CHAT_ROLE = 1015;
	public const int EVENT_System_Notice = 1016;

	public const int EVENT_ROLE_LOGINED = 1020;

	public const int EVENT_PRE_GOMAP = 1021;
	public const int EVENT_POST_GOMAP = 1022;

	public const int EVENT_ANNOUCE_CHANGED = 1030;

	public const int EVENT_BOSS_REFRESH = 1031;
	// Game Animator Event
	public const int EVENT_Animator_OnStateEnter	= 1110;
	/// <summary>
	/// Animator codes continue from 1110, and the later codes in the 1200 range cover death and
	/// movement sounds.
	/// </summary>
	public const int EVENT_Animator_OnStateExit		= 1111;

	public const int EVENT_Animator_DeadEvent		= 1204;
	public const int EVENT_Animator_MoveSoundFromAni = 1208;
	public const int EVENT_Animator_MoveSoundFromAni2 = 1209;
	public const int EVENT_OnApplicationPause = 1230;
}
