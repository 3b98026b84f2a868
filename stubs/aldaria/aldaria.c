/*
 * Stand-in for the native aldaria telemetry library, which can't be had here (C99 + POSIX).
 * It exports the entry points that the wrappers in src/CyveVo/CSharpIntegration declare, with the
 * behaviour of ../shared/aldaria.md: log and assert callbacks, a memory pool of configured blocks
 * from which telemetry instances and streams are taken, and streams on real sockets. The telemetry
 * backend is not rebuilt: the state and events that an instance accepts are told through the log.
 */
#define _POSIX_C_SOURCE 200809L
#include <netdb.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*LogCallback)(const char *LogChannelName, const char *LogMessage);
typedef void (*AssertCallback)(const char *Condition, const char *FunctionName, const char *FileName,
                               uint32_t Line, const char *AssertMessage);
typedef void (*UserSpecificConfigurationCallback)(const char *UserSpecificConfigurationJSONString);

/* One entry of a pool configuration; the README states this layout. */
typedef struct { uint32_t BlockSize; uint32_t BlockCount; } MemoryPoolConfig;

enum { HOLDS_NOTHING, HOLDS_TELEMETRY, HOLDS_STREAM };

/* The table of live objects: every block of the pool and what it holds. */
typedef struct { char *Address; uint32_t Size; int Holds; } Block;

/* Both kinds of object begin with their id. */
typedef struct {
    uint64_t ID;
    int bStarted, bPaused, bTerminated;
    char GameID[64], BuildID[64], OnlinePlatformIdentifier[64];
    uint64_t OnlinePlatformUserID;
    UserSpecificConfigurationCallback OnUserSpecificConfigurationAvailable;
} Telemetry;

typedef struct { uint64_t ID; int Socket; int bActive; } TelemetryStream;

/* Enough for a few telemetry instances (256-byte blocks) and streams (64-byte blocks). */
static const MemoryPoolConfig DefaultMemoryPoolConfig[] = { { 64, 8 }, { 256, 8 } };
#define DEFAULT_MEMORY_POOL_CONFIG_NUM (sizeof DefaultMemoryPoolConfig / sizeof DefaultMemoryPoolConfig[0])

static LogCallback GlobalLogCallback;
static AssertCallback GlobalAssertCallback;
static Block *Blocks;
static uint32_t BlockNum;
static char *Heap;
static int bHeapOwned;
static uint64_t NextTelemetryID = 1, NextTelemetryStreamID = 1;

static void Log(const char *Channel, const char *Format, ...)
{
    char Message[512];
    va_list Arguments;
    if (!GlobalLogCallback)
        return;
    va_start(Arguments, Format);
    vsnprintf(Message, sizeof Message, Format, Arguments);
    va_end(Arguments);
    GlobalLogCallback(Channel, Message);
}

/* Reports a broken precondition and makes the calling entry point return its failure value. */
#define REQUIRE(Condition, AssertMessage, FailureValue)                                          \
    do {                                                                                          \
        if (!(Condition)) {                                                                       \
            if (GlobalAssertCallback)                                                             \
                GlobalAssertCallback(#Condition, __func__, __FILE__, __LINE__, AssertMessage);    \
            return FailureValue;                                                                  \
        }                                                                                         \
    } while (0)

static Block *FindBlock(const void *Address, int Holds)
{
    uint32_t Index;
    for (Index = 0; Address && Index < BlockNum; Index++)
        if (Blocks[Index].Holds == Holds && Blocks[Index].Address == Address)
            return &Blocks[Index];
    return NULL;
}

static uint64_t HeldID(const Block *Held)
{
    return *(const uint64_t *)Held->Address;
}

static const char *HeldKind(int Holds)
{
    return Holds == HOLDS_STREAM ? "stream" : "instance";
}

static Block *FindBlockByID(uint64_t ID, int Holds)
{
    uint32_t Index;
    for (Index = 0; Index < BlockNum; Index++)
        if (Blocks[Index].Holds == Holds && HeldID(&Blocks[Index]) == ID)
            return &Blocks[Index];
    return NULL;
}

/* A new object with the next id in the first free block that is large enough, or NULL. */
static void *CreateInBlock(size_t Size, int Holds, uint64_t *NextID)
{
    uint32_t Index;
    for (Index = 0; Index < BlockNum; Index++)
        if (Blocks[Index].Holds == HOLDS_NOTHING && Blocks[Index].Size >= Size) {
            Blocks[Index].Holds = Holds;
            memset(Blocks[Index].Address, 0, Size);
            *(uint64_t *)Blocks[Index].Address = (*NextID)++;
            Log("TelemetryManager", "%s %llu created", HeldKind(Holds), (unsigned long long)HeldID(&Blocks[Index]));
            return Blocks[Index].Address;
        }
    Log("TelemetryManager", "no free memory pool block for a %s", HeldKind(Holds));
    return NULL;
}

static void CloseTelemetryStream(TelemetryStream *Stream)
{
    if (Stream->bActive) {
        shutdown(Stream->Socket, SHUT_RDWR);
        close(Stream->Socket);
        Stream->bActive = 0;
    }
}

static void DestroyBlock(Block *Destroyed)
{
    if (Destroyed->Holds == HOLDS_STREAM)
        CloseTelemetryStream((TelemetryStream *)Destroyed->Address);
    Log("TelemetryManager", "%s %llu destroyed", HeldKind(Destroyed->Holds), (unsigned long long)HeldID(Destroyed));
    Destroyed->Holds = HOLDS_NOTHING;
}

static void CopyText(char *Destination, const char *Source)
{
    snprintf(Destination, 64, "%s", Source ? Source : "");
}

static char *AppendJSONString(char *Out, const char *Text)
{
    *Out++ = '"';
    for (; *Text; Text++) {
        unsigned char Character = (unsigned char)*Text;
        if (Character == '"' || Character == '\\')
            *Out++ = '\\';
        if (Character < 0x20)
            Out += sprintf(Out, "\\u%04x", Character);
        else
            *Out++ = (char)Character;
    }
    *Out++ = '"';
    return Out;
}

/* ---- Log and assert callbacks ---- */

void LogHandler_SetGlobalLogCallback(LogCallback LogCallbackPtr)
{
    GlobalLogCallback = LogCallbackPtr;
}

void AssertHandler_SetGlobalAssertCallback(AssertCallback AssertCallbackPtr)
{
    GlobalAssertCallback = AssertCallbackPtr;
}

/* ---- Memory pool ---- */

uint32_t MemoryManager_GetCustomMemoryPoolRequiredSize(const MemoryPoolConfig *Config, uint32_t ConfigNum)
{
    uint32_t Index, RequiredSize = 0;
    REQUIRE(Config != NULL || ConfigNum == 0, "no memory pool configuration", 0);
    for (Index = 0; Index < ConfigNum; Index++)
        RequiredSize += Config[Index].BlockSize * Config[Index].BlockCount;
    return RequiredSize;
}

uint32_t MemoryManager_GetDefaultMemoryPoolRequiredSize(void)
{
    return MemoryManager_GetCustomMemoryPoolRequiredSize(DefaultMemoryPoolConfig, DEFAULT_MEMORY_POOL_CONFIG_NUM);
}

int MemoryManager_IsMemoryPoolConstructed(void)
{
    return Blocks != NULL;
}

int MemoryManager_ConstructMemoryPoolWithCustomConfiguration(const MemoryPoolConfig *Config, uint32_t ConfigNum,
                                                             void *HeapStart)
{
    uint32_t Index, Count, RequiredSize = MemoryManager_GetCustomMemoryPoolRequiredSize(Config, ConfigNum);
    char *Next;
    REQUIRE(Blocks == NULL, "the memory pool is already constructed", 0);
    REQUIRE(RequiredSize > 0, "empty memory pool configuration", 0);
    for (Index = 0, BlockNum = 0; Index < ConfigNum; Index++)
        BlockNum += Config[Index].BlockCount;
    bHeapOwned = HeapStart == NULL;
    Heap = bHeapOwned ? malloc(RequiredSize) : HeapStart;
    Blocks = calloc(BlockNum, sizeof(Block));
    for (Index = 0, Next = Heap, BlockNum = 0; Index < ConfigNum; Index++)
        for (Count = 0; Count < Config[Index].BlockCount; Count++, BlockNum++, Next += Config[Index].BlockSize) {
            Blocks[BlockNum].Address = Next;
            Blocks[BlockNum].Size = Config[Index].BlockSize;
        }
    Log("MemoryManager", "memory pool constructed: %u blocks, %u bytes on %s memory", BlockNum, RequiredSize,
        bHeapOwned ? "the library's" : "the caller's");
    return 1;
}

int MemoryManager_ConstructMemoryPoolWithDefaultConfiguration(void *HeapStart)
{
    return MemoryManager_ConstructMemoryPoolWithCustomConfiguration(DefaultMemoryPoolConfig, DEFAULT_MEMORY_POOL_CONFIG_NUM, HeapStart);
}

void TelemetryManager_Release(void);

void MemoryManager_Release(void)
{
    if (Blocks == NULL)
        return;
    TelemetryManager_Release();
    if (bHeapOwned)
        free(Heap);
    free(Blocks);
    Blocks = NULL;
    BlockNum = 0;
    Heap = NULL;
    Log("MemoryManager", "memory pool released");
}

/* ---- HTTP and online platform ---- */

int HTTPManager_Initialize(int bInternalInitialization)
{
    Log("HTTPManager", "HTTP layer initialized (internal initialization: %s)", bInternalInitialization ? "true" : "false");
    return 1;
}

int OnlinePlatformManager_Initialize(int bInternalInitialization)
{
    Log("OnlinePlatformManager", "online platform initialized (internal initialization: %s)",
        bInternalInitialization ? "true" : "false");
    return 1;
}

/* ---- The manager ---- */

void *TelemetryManager_CreateTelemetryInstance(void)
{
    REQUIRE(Blocks != NULL, "no memory pool is constructed", NULL);
    return CreateInBlock(sizeof(Telemetry), HOLDS_TELEMETRY, &NextTelemetryID);
}

void *TelemetryManager_CreateTelemetryStreamInstance(void)
{
    REQUIRE(Blocks != NULL, "no memory pool is constructed", NULL);
    return CreateInBlock(sizeof(TelemetryStream), HOLDS_STREAM, &NextTelemetryStreamID);
}

void *TelemetryManager_GetTelemetryInstanceByID(uint64_t TelemetryInstanceID)
{
    Block *Found = FindBlockByID(TelemetryInstanceID, HOLDS_TELEMETRY);
    REQUIRE(Found != NULL, "no live telemetry instance has this id", NULL);
    return Found->Address;
}

void *TelemetryManager_GetTelemetryStreamInstanceByID(uint64_t TelemetryStreamInstanceID)
{
    Block *Found = FindBlockByID(TelemetryStreamInstanceID, HOLDS_STREAM);
    REQUIRE(Found != NULL, "no live stream has this id", NULL);
    return Found->Address;
}

int TelemetryManager_DestroyTelemetryInstance(void *TelemetryInstance)
{
    Block *Found = FindBlock(TelemetryInstance, HOLDS_TELEMETRY);
    REQUIRE(Found != NULL, "no live telemetry instance at this handle", 0);
    DestroyBlock(Found);
    return 1;
}

int TelemetryManager_DestroyTelemetryInstanceByID(uint64_t TelemetryInstanceID)
{
    Block *Found = FindBlockByID(TelemetryInstanceID, HOLDS_TELEMETRY);
    REQUIRE(Found != NULL, "no live telemetry instance has this id", 0);
    DestroyBlock(Found);
    return 1;
}

int TelemetryManager_DestroyTelemetryStreamInstance(void *TelemetryStreamInstance)
{
    Block *Found = FindBlock(TelemetryStreamInstance, HOLDS_STREAM);
    REQUIRE(Found != NULL, "no live stream at this handle", 0);
    DestroyBlock(Found);
    return 1;
}

int TelemetryManager_DestroyTelemetryStreamInstanceByID(uint64_t TelemetryStreamInstanceID)
{
    Block *Found = FindBlockByID(TelemetryStreamInstanceID, HOLDS_STREAM);
    REQUIRE(Found != NULL, "no live stream has this id", 0);
    DestroyBlock(Found);
    return 1;
}

void TelemetryManager_Release(void)
{
    uint32_t Index;
    for (Index = 0; Index < BlockNum; Index++)
        if (Blocks[Index].Holds != HOLDS_NOTHING)
            DestroyBlock(&Blocks[Index]);
}

/* ---- Telemetry instances ---- */

#define LIVE_TELEMETRY(Handle, FailureValue)                                                     \
    Telemetry *Instance = FindBlock(Handle, HOLDS_TELEMETRY) ? (Telemetry *)(Handle) : NULL;       \
    REQUIRE(Instance != NULL, "no live telemetry instance at this handle", FailureValue)

uint64_t Telemetry_GetTelemetryInstanceID(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    return Instance->ID;
}

int Telemetry_Start(void *TelemetryIntPtr, const char *GameID, const char *BuildID)
{
    char JSON[1536], *Out = JSON;
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    if (Instance->bTerminated) {
        Log("Telemetry", "instance %llu refused to start: terminated", (unsigned long long)Instance->ID);
        return 0;
    }
    CopyText(Instance->GameID, GameID);
    CopyText(Instance->BuildID, BuildID);
    Instance->bStarted = 1;
    Log("Telemetry", "instance %llu started: game %s, build %s", (unsigned long long)Instance->ID,
        Instance->GameID, Instance->BuildID);
    if (Instance->OnUserSpecificConfigurationAvailable) {
        Out = AppendJSONString(Out + sprintf(Out, "{\"game_id\":"), Instance->GameID);
        Out = AppendJSONString(Out + sprintf(Out, ",\"build_id\":"), Instance->BuildID);
        Out = AppendJSONString(Out + sprintf(Out, ",\"online_platform\":"), Instance->OnlinePlatformIdentifier);
        sprintf(Out, ",\"user_id\":%llu}", (unsigned long long)Instance->OnlinePlatformUserID);
        Instance->OnUserSpecificConfigurationAvailable(JSON);
    }
    return 1;
}

/* State and events are accepted only while the instance is started, not paused and not terminated. */
static int Record(Telemetry *Instance, const char *Kind, const char *Key, const char *Data)
{
    if (!Instance->bStarted || Instance->bPaused || Instance->bTerminated) {
        Log("Telemetry", "instance %llu refused %s %s: %s", (unsigned long long)Instance->ID, Kind, Key ? Key : "",
            Instance->bTerminated ? "terminated" : Instance->bPaused ? "paused" : "not started");
        return 0;
    }
    Log("Telemetry", "instance %llu %s %s: %s", (unsigned long long)Instance->ID, Kind, Key ? Key : "", Data ? Data : "");
    return 1;
}

int Telemetry_SetStateSerialized(void *TelemetryIntPtr, const char *StateKey, const char *StateData)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    return Record(Instance, "state", StateKey, StateData);
}

int Telemetry_SubmitSerialized(void *TelemetryIntPtr, const char *EventKey, const char *EventData)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    return Record(Instance, "event", EventKey, EventData);
}

int Telemetry_IsPaused(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    return Instance->bPaused;
}

void Telemetry_Pause(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, );
    Instance->bPaused = 1;
    Log("Telemetry", "instance %llu paused", (unsigned long long)Instance->ID);
}

void Telemetry_Resume(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, );
    Instance->bPaused = 0;
    Log("Telemetry", "instance %llu resumed", (unsigned long long)Instance->ID);
}

int Telemetry_IsTerminated(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    return Instance->bTerminated;
}

void Telemetry_Terminate(void *TelemetryIntPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, );
    Instance->bTerminated = 1;
    Log("Telemetry", "instance %llu terminated", (unsigned long long)Instance->ID);
}

int Telemetry_SetOnlinePlatformIdentifier(void *TelemetryIntPtr, const char *OnlinePlatformIdentifier)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    CopyText(Instance->OnlinePlatformIdentifier, OnlinePlatformIdentifier);
    Log("Telemetry", "instance %llu online platform: %s", (unsigned long long)Instance->ID,
        Instance->OnlinePlatformIdentifier);
    return 1;
}

int Telemetry_SetOnlinePlatformUserID(void *TelemetryIntPtr, const void *OnlinePlatformUserIDPtr)
{
    LIVE_TELEMETRY(TelemetryIntPtr, 0);
    REQUIRE(OnlinePlatformUserIDPtr != NULL, "no online platform user id", 0);
    memcpy(&Instance->OnlinePlatformUserID, OnlinePlatformUserIDPtr, sizeof(uint64_t));
    Log("Telemetry", "instance %llu online platform user id: %llu", (unsigned long long)Instance->ID,
        (unsigned long long)Instance->OnlinePlatformUserID);
    return 1;
}

void Telemetry_SetOnUserSpecificConfigurationAvailableCallback(void *TelemetryIntPtr,
                                                               UserSpecificConfigurationCallback Callback)
{
    LIVE_TELEMETRY(TelemetryIntPtr, );
    Instance->OnUserSpecificConfigurationAvailable = Callback;
}

/* ---- Streams ---- */

#define LIVE_STREAM(Handle, FailureValue)                                                        \
    TelemetryStream *Stream = FindBlock(Handle, HOLDS_STREAM) ? (TelemetryStream *)(Handle) : NULL; \
    REQUIRE(Stream != NULL, "no live stream at this handle", FailureValue)

uint64_t TelemetryStream_GetTelemetryStreamInstanceID(void *TelemetryStreamIntPtr)
{
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    return Stream->ID;
}

int TelemetryStream_Connect(void *TelemetryStreamIntPtr, const char *IPAddress, const char *Port, int bUseTCPProtocol)
{
    struct addrinfo Hints, *Found, *Candidate;
    int Error;
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    CloseTelemetryStream(Stream);
    memset(&Hints, 0, sizeof Hints);
    Hints.ai_family = AF_UNSPEC;
    Hints.ai_socktype = bUseTCPProtocol ? SOCK_STREAM : SOCK_DGRAM;
    Error = getaddrinfo(IPAddress, Port, &Hints, &Found);
    if (Error != 0) {
        Log("TelemetryStream", "stream %llu cannot resolve %s:%s: %s", (unsigned long long)Stream->ID,
            IPAddress ? IPAddress : "", Port ? Port : "", gai_strerror(Error));
        return 0;
    }
    for (Candidate = Found; Candidate && !Stream->bActive; Candidate = Candidate->ai_next) {
        Stream->Socket = socket(Candidate->ai_family, Candidate->ai_socktype, Candidate->ai_protocol);
        if (Stream->Socket < 0)
            continue;
        if (connect(Stream->Socket, Candidate->ai_addr, Candidate->ai_addrlen) == 0)
            Stream->bActive = 1;
        else
            close(Stream->Socket);
    }
    freeaddrinfo(Found);
    Log("TelemetryStream", "stream %llu %s %s:%s over %s", (unsigned long long)Stream->ID,
        Stream->bActive ? "connected to" : "could not connect to", IPAddress ? IPAddress : "", Port ? Port : "",
        bUseTCPProtocol ? "TCP" : "UDP");
    return Stream->bActive;
}

static int SendAll(TelemetryStream *Stream, const char *Message, size_t MessageSize)
{
    while (MessageSize > 0) {
        ssize_t Sent = send(Stream->Socket, Message, MessageSize, MSG_NOSIGNAL);
        if (Sent < 0)
            return 0;
        Message += Sent;
        MessageSize -= (size_t)Sent;
    }
    return 1;
}

int TelemetryStream_SendString(void *TelemetryStreamIntPtr, const char *Message)
{
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    REQUIRE(Stream->bActive, "the stream is not connected", 0);
    return SendAll(Stream, Message ? Message : "", Message ? strlen(Message) : 0);
}

int TelemetryStream_SendBuffer(void *TelemetryStreamIntPtr, const char *MessageBuffer, uint32_t MessageSize)
{
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    REQUIRE(Stream->bActive, "the stream is not connected", 0);
    return SendAll(Stream, MessageBuffer, MessageSize);
}

int32_t TelemetryStream_Receive(void *TelemetryStreamIntPtr, char *ReceiveBuffer, uint32_t BufferSize)
{
    ssize_t Received;
    LIVE_STREAM(TelemetryStreamIntPtr, -1);
    REQUIRE(Stream->bActive, "the stream is not connected", -1);
    Received = recv(Stream->Socket, ReceiveBuffer, BufferSize, 0);
    return Received < 0 ? -1 : (int32_t)Received;
}

int TelemetryStream_Shutdown(void *TelemetryStreamIntPtr)
{
    int bWasActive;
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    bWasActive = Stream->bActive;
    CloseTelemetryStream(Stream);
    Log("TelemetryStream", "stream %llu shut down", (unsigned long long)Stream->ID);
    return bWasActive;
}

int TelemetryStream_IsActive(void *TelemetryStreamIntPtr)
{
    LIVE_STREAM(TelemetryStreamIntPtr, 0);
    return Stream->bActive;
}
