/*
 * Declares internal delegate types whose parameter lists match callbacks handed across the interop
 * boundary to the unmanaged Modbus slave library, one type per supported function code or service.
 * Most table delegates share one shape: a start reference, an IntPtr to an unmanaged buffer, a
 * reference count and an IntPtr to master information, returning an int. Report delegates instead
 * take a buffer and its maximum size. Function codes 8 and 11 have no delegate here.
 */
using System;

namespace ZenveTro.Modbus.Slave {
    #region unmanaged event handler delegate definitions
    
    /// <summary>
    /// unmanaged event handler declarations - see modbus-slave.h
    /// </summary>

    // Delegates for Function codes 1 to 4
    internal delegate int ReadCoilsTableDel(int startRef
                                 , IntPtr byteArrPtr
                                 , int refCnt
                                 , IntPtr masterInfoPtr);

    /// <summary>
    /// Same signature as the coil read delegate; only the type name tells the two tables apart, so
    /// each must be wired to its own handler.
    /// </summary>
    internal delegate int ReadInputDiscretesTableDel(int startRef
                                      , IntPtr byteArrPtr
                                      , int refCnt
                                      , IntPtr masterInfoPtr);

    /// <summary>
    /// The buffer argument is named regArrPtr here, where the coil and discrete delegates name
    /// theirs byteArrPtr; refCnt gives the number of references requested from startRef.
    /// </summary>
    internal delegate int ReadHoldingRegistersTableDel(int startRef
                                        , IntPtr regArrPtr
                                        , int refCnt
                                        , IntPtr masterInfoPtr);
    
    /// <summary>
    /// Its buffer is named int32ArrPtr rather than regArrPtr, so code behind this delegate should
    /// not assume it receives 16-bit register data.
    /// </summary>
    internal delegate int ReadEnronRegistersTableDel(int startRef
                                      , IntPtr int32ArrPtr
                                      , int refCnt
                                      , IntPtr masterInfoPtr);
    
    internal delegate int ReadInputRegistersTableDel(int startRef
                                      , IntPtr regArrPtr
                                      , int refCnt
                                      , IntPtr masterInfoPtr);

    // Delegate for function code 5
    internal delegate int WriteCoilsTableDel(int startRef
                                  , IntPtr byteArrPtr
                                  , int refCnt
                                  , IntPtr masterInfoPtr);

    // Delegate for function code 6
    internal delegate int WriteHoldingRegistersTableDel(int startRef
                                         , IntPtr regArrPtr
                                         , int refCnt
                                         , IntPtr masterInfoPtr);

    /// <summary>
    /// This is the write counterpart of the Enron read delegate and takes the same parameter list.
    /// Unlike its neighbours, it has no function code comment above it.
    /// </summary>
    internal delegate int WriteEnronRegistersTableDel(int startRef
                                       , IntPtr int32ArrPtr
                                       , int refCnt
                                       , IntPtr masterInfoPtr);

    // Delegate for function code 7
    internal delegate byte ReadExceptionStatusDel(IntPtr masterInfoPtr);

    // Delegate for function code 8 (not implemented)
    // Delegate for function code 11 (not implemented)
    
    // Delegate for function code 12
    internal delegate int ReportSlaveIdDel(IntPtr byteArrPtr
                                , int maxBufSize
                                , IntPtr masterInfoPtr);

    // Delegate for function code 17
    internal delegate int ReportRunIndicatorStatusDel(IntPtr masterInfoPtr);

    // Delegate for function code 20
    internal delegate int ReadFileRecordDel(int refType
                             , int fileNo
                             , int startRef
                             , IntPtr regArrPtr
                             , int refCnt
                             , IntPtr masterInfoPtr);
                               
    // Delegate for function code 21
    internal delegate int WriteFileRecordDel(int refType
                              , int fileNo
                              , int startRef
                              , IntPtr regArrPtr
                              , int refCnt
                              , IntPtr masterInfoPtr);

    // Delegate for function code 43, sub function 14
    internal delegate int ReadDeviceIdentificationDel(int objId
                                       , IntPtr byteArrPtr
                                       , int maxBufSize
                                       , IntPtr masterInfoPtr);
    
    /// <summary>
    /// for timed poll services
    /// </summary>
    internal delegate void TimeOutHandlerDel();
    
    #endregion   
}
