using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Compression;

namespace VelroRio.Util
{
    /// <summary>
    /// Xml 처리를 담당
    /// </summary>
	class XmlManager
    {
        private static string xmlPath = string.Empty;
        
        /// <summary>
        /// 저장된 XML 문서들. key는 문서이름 (Setup, Main, Cache...)
        /// Keys are file paths, which Windows compares without regard to case.
        /// </summary>
		private static Dictionary<string, XmlDocument> XmlDocuments = new Dictionary<string, XmlDocument>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// xml 문서의 node(노드)에 대한 모든 리스트를 가져온다.
        /// </summary>
        /// <param name="node">먼저 받아질 해당 엘리먼트의 경로</param>
		/// <param name="xmlDocumentName">.cab 최초파일명으로 .xml을 찾는다.</param>
        /// <returns></returns>
        public static XmlNodeList getNodes(string node, string xmlDocumentName)
        {
			// Throws KeyNotFoundException if the document was never added; getAttribute behaves
			// the same way, and only getNode catches it.
			XmlDocument xmlDoc = XmlDocuments[xmlDocumentName];
            return xmlDoc.SelectNodes(node);
        }

        /// <summary>
        /// xml 문서의 node(노드)에 대한 찾는다.
        /// </summary>
        /// <param name="node">먼저 받아질 해당 엘리먼트의 경로</param>
        /// <param name="xmlDocumentName">xml 문서의 이름</param>
        /// <returns></returns>
        public static XmlNode getNode(string node, string xmlDocumentName)
        {
            try
            {
                XmlDocument xmlDoc = XmlDocuments[xmlDocumentName];
                return xmlDoc.SelectSingleNode(node);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// xml 문서의 해당 엘리멘트의 속성을 가져온다.
        /// </summary>
        /// <param name="nodePath">먼저 받아질 해당 엘리먼트의 경로</param>
        /// <param name="attribute">찾을 속성</param>
        /// <param name="xmlDocumentName">찾기 위한 xml 문서 이름, 이것은 최초 받아진 diff 된 파일 이름에서 정해진다.</param>
        /// <returns></returns>
		public static string getAttribute(string nodePath, string attribute, string xmlDocumentName)
        {
			XmlDocument xmlDoc = XmlDocuments[xmlDocumentName];
            XmlNode node = xmlDoc.SelectSingleNode(nodePath);
            string result = string.Empty;
            try
            {
                // A missing node or attribute gives an empty string, so callers test for empty
                // rather than null.
                result = node.Attributes[attribute].Value;
            }
			catch
			{
			    result = string.Empty;
			}
            return result;
        }

        /// <summary>
        /// xml 문서의 해당 엘리멘트의 속성을 가져온다.
        /// </summary>
        /// <param name="node">해당 노드</param>
        /// <param name="attribute">찾을 속성</param>
        /// <returns></returns>
        public static string getAttribute(XmlNode node, string attribute)
        {
            string result = string.Empty;
            try
            {
                result = node.Attributes[attribute].Value;
            }
            catch
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// xml 문서 등록.
        /// </summary>
        /// <param name="path">diff 된 파일의 위치</param>
		public static void addXml(string path, string encodingKey)
		{
            // xmlPath is static state read by OnAfterCopyFile; it must be set before ExtractXml
            // runs, so concurrent addXml calls would clash.
            xmlPath = string.Empty;
			if (XmlDocuments.ContainsKey(path))
            {
				// xml 이 존재하면 캐쉬에서 삭제
                XmlDocuments.Remove(path);
            }

            // 압축 풀기
            string pathExtract = path.Substring(0, path.LastIndexOf("\\")) + @"\Setting";

            // extract cab
            ExtractCab(path, pathExtract);

            // xmlManager 에게 압축 해제된 xml 경로 지정(Add 된 document의 key 를 생성한다.)
            xmlPath = path;

            // xml 압축 해제
            string cabName = path.Substring(path.LastIndexOf("\\") + 1);
            // The outer cab holds an inner cab with the same name, which contains the encrypted
            // XML.
            string pathCab = pathExtract + @"\" + cabName;
			ExtractXml(pathCab, encodingKey);

            // Setting 폴더 지우기
            (new System.IO.DirectoryInfo(pathExtract)).Delete(true);
        }

        /// <summary>
        /// cab을 extract 한다.
        /// </summary>
        /// <param name="cabPath">cab 파일 경로</param>
        /// <param name="extractPath">extract 경로</param>
        private static void ExtractCab(string cabPath, string extractPath)
        {
            // extract
			CabLib.Extract extCallApp = new CabLib.Extract();
            extCallApp.ExtractFile(cabPath, extractPath);
        }

        /// <summary>
        /// 압축된 file을 mem으로 extract 하고 OnAfterCopyFile에서 xml 파일을 Load하여 갱신한다.
        /// </summary>
        /// <param name="cabPath">압축된 file 경로</param>
        private static void ExtractXml(string cabPath, string encodingKey)
        {
            // extract
            string CabName = cabPath.Substring(cabPath.LastIndexOf("\\")+1);
            // Example: "Product.cab" gives "Product.xml"; everything after the first dot is
            // dropped.
            CabName = CabName.Substring(0, CabName.IndexOf('.')) + ".xml";

            CabLib.Extract extCallApp = new CabLib.Extract();
			extCallApp.SetDecryptionKey(encodingKey);
			extCallApp.SetSingleFile(CabName);
			extCallApp.evAfterCopyFile += new CabLib.Extract.delAfterCopyFile(OnAfterCopyFile);
            extCallApp.ExtractFile(cabPath, "MEMORY");
        }

        /// <summary>
        /// xml 파일을 속성 테이블에서 갱신한다.
        /// </summary>
        /// <param name="s_File">xml 파일 경로</param>
        /// <param name="u8_ExtractMem">file의 byte array</param>
        private static void OnAfterCopyFile(String s_File, byte[] u8_ExtractMem)
        {
            // 한글 처리
            byte[] ConvertedBytes = Encoding.Convert(Encoding.GetEncoding("euc-kr"), Encoding.UTF8, u8_ExtractMem);
            char[] chars = Encoding.UTF8.GetChars(ConvertedBytes);
            string bytesConv = new string(chars);


            // xml 파일 Load하여 속성 테이블에 갱신
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are never fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(bytesConv);
            
            // 캐쉬
            XmlDocuments.Add(xmlPath, xmlDoc);
        }
    }
}
