/*
 * Reads the installed Excel version through COM late binding and maps it to an Office release
 * label, with 0 standing for Excel not found.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Runtime.Remoting.Messaging;

namespace evridor.User{
    class OfficeExcel{
        public static double JongCheckExcelVer()
        {
            //'函数功能： 得到本机Excel版本信息
            //'执行结果： 返回本机Excel版本号
            Type excelType;
            double excelVersoin;
            object excel;
            object excelVer;
            // Returns null when no "Excel.Application" ProgID is registered, which ends the method
            // with 0.
            excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
            {
                return 0;
            }

            excel = Activator.CreateInstance(excelType);
            if (excel == null)
            {
                return 0;
            }
            // Reads the Version property by reflection; a value such as "12.0" converts to 12.
            excelVer = excel.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, excel, null);
            excelVersoin = Convert.ToDouble(excelVer.ToString());
            //释放对象变量
            excelVer = null;
            excel = null;
            excelType = null;
            GC.Collect(); //强制垃圾回收 

            return excelVersoin;
        }
        public static string JongGetExcelVerStr()
        {
            string sVerVal;
            double iVerNum;
            iVerNum = JongCheckExcelVer();

            sVerVal = " Office ";
            // A 0 shows a message and returns " Office " with no label, as does any nonzero
            // version below 7. For example, 12 gives " Office 2007".
            if (iVerNum == 0)
            {
                Min.InfoMsn("无法识别Excel版本！");
            }
            else if (iVerNum >= 14)
                sVerVal += "2010或以上";
            else if (iVerNum >= 12)
                sVerVal += "2007";
            else if (iVerNum >= 11)
                sVerVal += "2003";
            else if (iVerNum >= 10)
                sVerVal += "XP";
            else if (iVerNum >= 9)
                sVerVal += "2000";
            else if (iVerNum >= 8)
                sVerVal += "97";
            else if (iVerNum >= 7)
                sVerVal += "95";
            return sVerVal;

        }


    }
}
