using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Interop;
using HtmlAgilityPack;

namespace PridaTix
{
    public class SearchInSocial
    {
        private bool isRusMos;

        public string nameBest = "";

        public List<string> names = new List<string>();

        public List<string> photos = new List<string>();

        public List<string> phones = new List<string>();

        public List<string> addresses = new List<string>();

        public List<string> companies = new List<string>();

        public List<string> schools = new List<string>();

        public string age = "";

        public string birthday = "";

        public SearchInSocial()
        {
            this.ClearValues();
        }

        public void ClearValues()
        {
            this.nameBest = "";
            this.names.Clear();
            this.photos.Clear();
            this.phones.Clear();
            this.addresses.Clear();
            this.companies.Clear();
            this.schools.Clear();
            this.age = "";
            this.birthday = "";
            this.isRusMos = false;
        }

        public void FindAll(string filter)
        {
            this.ClearValues();
            try
            {
                filter = filter.Replace(" ", "");
                if (!(filter.IndexOf("@") > 0 && filter.IndexOf(".") > 0))
                {
                    filter = filter.Replace("-", "").Replace("(", "").Replace(")", "").Replace("+7", "8");
                }
                if (!string.IsNullOrEmpty(filter))
                {
                    this.Method1_MailHost(filter);
                    this.Method4_Phones(filter);
                    this.Method5_VkPhoto(this.GetBestName());
                    this.Method6_Spokeo(filter);
                    this.Method8_GImages(filter);
                    this.nameBest = this.GetBestName();
                    if (string.IsNullOrEmpty(this.nameBest))
                    {
                        this.nameBest = Core.EmailToUserName(filter);
                        if (!string.IsNullOrEmpty(this.nameBest))
                        {
                            this.names.Add(this.nameBest);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public void Method1_MailHost(string email)
        {
            string photo = "";
            string name = "";
            try
            {
                if (email.IndexOf("@") > 0 && email.IndexOf(".") > 0)
                {
                    int atIndex = email.IndexOf("@");
                    string user = email.Substring(0, atIndex);
                    string domain = email.Substring(atIndex + 1);
                    string domainName = domain.Substring(0, domain.IndexOf("."));
                    string googleHosts = " gmail.com ";
                    string mailRuHosts = " mail.ru list.ru bk.ru inbox.ru ";
                    string qipHosts = " pochta.ru pochta.com qip.ru fromru.com front.ru hotbox.ru hotmail.ru krovatka.su land.ru mail15.com mail333.com newmail.ru nightmail.ru nm.ru pisem.net pochtamt.ru pop3.ru rbcmail.ru smtp.ru 5ballov.ru aeterna.ru ziza.ru memori.ru photofile.ru fotoplenka.ru aeterna.ru ";
                    string ramblerHosts = " rambler.ru lenta.ru myrambler.ru autorambler.ru ro.ru r0.ru ";
                    string yandexHosts = " yandex.ru ya.ru ";
                    if (googleHosts.IndexOf(" " + domain.ToLower() + " ") >= 0)
                    {
                        string response = App.GetRequest("http://picasaweb.google.com/data/entry/api/user/" + user + "?alt=json");
                        if (!string.IsNullOrEmpty(response))
                        {
                            name = Core.GetTextParam(response, "nickname\":{\"$t\":\"", "\"}");
                            if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
                            {
                                this.names.Add(name);
                            }
                            photo = Core.GetTextParam(response, "thumbnail\":{\"$t\":\"", "\"}");
                            string picasaUrl = "https://picasaweb.google.com/";
                            if (response.IndexOf(picasaUrl) > 0)
                            {
                                response = App.GetRequest(picasaUrl + Core.GetTextParam(response, picasaUrl, "\"}"));
                                string background = Core.GetTextParam(response, "background-image: url(", ");");
                                if (!string.IsNullOrEmpty(background) && this.photos.IndexOf(background) < 0)
                                {
                                    photo = background;
                                }
                            }
                            if (!string.IsNullOrEmpty(photo) && this.photos.IndexOf(photo) < 0)
                            {
                                this.photos.Add(photo);
                            }
                        }
                    }
                    else if (mailRuHosts.IndexOf(" " + domain.ToLower() + " ") >= 0)
                    {
                        photo = "http://avt.appsmail.ru/" + domainName + "/" + user + "/_avatarbig";
                        string page = App.GetRequest("http://my.mail.ru/" + domainName + "/" + user);
                        if (!string.IsNullOrEmpty(page))
                        {
                            this.isRusMos = (page.IndexOf("region = 'Москва'") >= 0);
                            name = Core.GetTextParam(page, "ownername\">", "<");
                            if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
                            {
                                this.names.Add(name);
                            }
                            this.birthday = Core.GetTextParam(page, "birthDate\">", "<");
                            if (!string.IsNullOrEmpty(this.birthday))
                            {
                                this.age = Core.GetTextParam(page, "<span itemprop=\"description\">", "<");
                            }
                        }
                        page = App.GetRequest("http://my.mail.ru/" + domainName + "/" + user + "/info");
                        name = Core.GetTextParam(page, "JournalName = \"", "\"");
                    }
                    else if (qipHosts.IndexOf(" " + domain.ToLower() + " ") >= 0)
                    {
                        photo = "http://in.avatars.qip.ru/" + email;
                    }
                    else if (ramblerHosts.IndexOf(" " + domain.ToLower() + " ") >= 0)
                    {
                        photo = "http://avatars.rambler.ru/160x160/" + email;
                    }
                    else if (yandexHosts.IndexOf(" " + domain.ToLower() + " ") >= 0)
                    {
                        photo = "http://upics.yandex.net/get/" + user + "/normal";
                    }
                }
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
            {
                this.names.Add(name);
            }
            if (!string.IsNullOrEmpty(photo) && this.photos.IndexOf(photo) < 0)
            {
                this.photos.Add(photo);
            }
        }

        public void Method2_Facebook(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                try
                {
                    string request = App.GetRequest("https://www.facebook.com/search.php?o=2048&init=dir&q=" + email);
                    if (!string.IsNullOrEmpty(request))
                    {
                        string name = Core.GetTextParam(request, ");  &#125;\">", "<");
                        if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
                        {
                            this.names.Add(name);
                        }
                        string imgPrefix = "<img class=\"img\" src=\"";
                        string photoPrefix = "https://fbc";
                        string photo = Core.GetTextParam(request, imgPrefix + photoPrefix, "\"");
                        if (!string.IsNullOrEmpty(photo) && this.photos.IndexOf(photoPrefix + photo) < 0)
                        {
                            string item = photoPrefix + photo;
                            this.photos.Add(item);
                        }
                        int index = request.IndexOf("class=\"fbProfileBylineLabel\">Прошлый работодатель:");
                        if (index >= 0)
                        {
                            string employerBlock = request.Substring(index);
                            index = employerBlock.IndexOf("</a></span></span>");
                            if (index >= 0)
                            {
                                employerBlock = employerBlock.Substring(0, index);
                                string company = Core.GetTextParam(employerBlock, "search.php&quot;&#125;\">", "</a>");
                                if (!string.IsNullOrEmpty(company) && this.companies.IndexOf(company) < 0)
                                {
                                    this.companies.Add(company);
                                }
                            }
                        }
                        index = request.IndexOf("class=\"fbProfileBylineLabel\">Учил");
                        if (index >= 0)
                        {
                            string schoolBlock = request.Substring(index);
                            index = schoolBlock.IndexOf("</a></span></span>");
                            if (index >= 0)
                            {
                                schoolBlock = schoolBlock.Substring(0, index);
                                string school = Core.GetTextParam(schoolBlock, "search.php&quot;&#125;\">", "</a>");
                                if (!string.IsNullOrEmpty(school) && this.schools.IndexOf(school) < 0)
                                {
                                    this.schools.Add(school);
                                }
                            }
                        }
                        index = request.IndexOf("class=\"fbProfileBylineLabel\">Живет в городе");
                        if (index >= 0)
                        {
                            string cityBlock = request.Substring(index);
                            index = cityBlock.IndexOf("</a></span></span>");
                            if (index >= 0)
                            {
                                cityBlock = cityBlock.Substring(0, index);
                                string city = Core.GetTextParam(cityBlock, "search.php&quot;&#125;\">", "</a>");
                                if (!string.IsNullOrEmpty(city) && this.addresses.IndexOf(city) < 0)
                                {
                                    this.addresses.Add(city);
                                }
                            }
                        }
                        index = request.IndexOf("class=\"fbProfileBylineLabel\">Из ");
                        if (index >= 0)
                        {
                            string fromBlock = request.Substring(index);
                            index = fromBlock.IndexOf("</a></span></span>");
                            if (index >= 0)
                            {
                                fromBlock = fromBlock.Substring(0, index);
                                string hometown = Core.GetTextParam(fromBlock, "search.php&quot;&#125;\">", "</a>");
                                if (!string.IsNullOrEmpty(hometown) && this.addresses.IndexOf(hometown) < 0)
                                {
                                    this.addresses.Add(hometown);
                                }
                            }
                        }
                        string profileUrl = Core.GetTextParam(request, "fcb\"><a href=\"", "\"");
                        if (!string.IsNullOrEmpty(profileUrl) && !string.IsNullOrEmpty(App.GetRequest(profileUrl)))
                        {
                            string profilePhoto = Core.GetTextParam(request, "e k\"><img src=\"", "\"");
                            if (!string.IsNullOrEmpty(profilePhoto) && this.photos.IndexOf(profilePhoto) < 0)
                            {
                                this.photos.Add(profilePhoto);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Method3_Pipl(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                try
                {
                    string response = App.GetRequest("https://pipl.com/search/?q=" + email);
                    if (!string.IsNullOrEmpty(response))
                    {
                        HtmlDocument htmlDocument = new HtmlDocument();
                        htmlDocument.LoadHtml(response);
                        if (htmlDocument != null)
                        {
                            bool picasaDone = false;
                            bool vkDone = false;
                            bool tripadvisorDone = false;
                            bool slideshareDone = false;
                            foreach (HtmlNode node in from i in htmlDocument.DocumentNode.Descendants()
                                                      where i.Name == "div" && i.GetAttributeValue("class", "").StartsWith("line1 truncate")
                                                      select i)
                            {
                                string url = Core.RemoveSpaces(node.InnerText);
                                if (!string.IsNullOrEmpty(url))
                                {
                                    if (url.IndexOf("picasaweb.google.com") >= 0 && !picasaDone)
                                    {
                                        picasaDone = true;
                                        if (url.IndexOf("http") != 0)
                                        {
                                            url = "https://" + url;
                                        }
                                        string picasaPage = App.GetRequest(url);
                                        if (!string.IsNullOrEmpty(picasaPage))
                                        {
                                            string value = Core.GetTextParam(picasaPage, "nickname:'", "'");
                                            if (!string.IsNullOrEmpty(value) && this.names.IndexOf(value) < 0)
                                            {
                                                this.names.Add(value);
                                            }
                                            value = Core.GetTextParam(picasaPage, "var u = '", "'");
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                value = value.Replace("\\x2F", "/").Replace("\\", "%5C").Replace("/albums", "/albums/profile");
                                                string albumsPage = App.GetRequest(value);
                                                if (!string.IsNullOrEmpty(albumsPage))
                                                {
                                                    string photoHost = "https://lh3.googleusercontent.com";
                                                    value =
                                                        Core.GetTextParam(albumsPage,
                                                                          photoHost,
                                                                          "\"");
                                                    if (!string.IsNullOrEmpty(value) && this.photos.IndexOf(photoHost + value) < 0)
                                                    {
                                                        string photo = photoHost + value;
                                                        this.photos.Add(photo);
                                                    }

                                                }
                                            }
                                        }
                                    }
                                    if (url.IndexOf("vk.com") >= 0 && !vkDone)
                                    {
                                        vkDone = true;
                                        if (url.IndexOf("http") != 0)
                                        {
                                            url = "http://" + url;
                                        }
                                        string vkPage = App.GetRequest(url);
                                        if (!string.IsNullOrEmpty(vkPage))
                                        {
                                            string value = Core.GetTextParam(vkPage, "class=\"op_header\">", "<");
                                            if (!string.IsNullOrEmpty(value) && this.names.IndexOf(value) < 0)
                                            {
                                                this.names.Add(value);
                                            }
                                        }
                                    }
                                    if (url.IndexOf("tripadvisor.com") >= 0 && !tripadvisorDone)
                                    {
                                        tripadvisorDone = true;
                                        if (url.IndexOf("http") != 0)
                                        {
                                            url = "http://" + url;
                                        }
                                        string tripPage = App.GetRequest(url);
                                        if (!string.IsNullOrEmpty(tripPage))
                                        {
                                            string value = Core.GetTextParam(tripPage, "class=\"memberTitle\">", "<");
                                            if (!string.IsNullOrEmpty(value) && this.names.IndexOf(value) < 0)
                                            {
                                                this.names.Add(value);
                                            }
                                            value = Core.GetTextParam(tripPage, "class=\"avatarUrl\" src=\"", "\"");
                                            if (!string.IsNullOrEmpty(value) && this.photos.IndexOf(value) < 0)
                                            {
                                                this.photos.Add(value);
                                            }
                                        }
                                    }
                                    if (url.IndexOf("slideshare.net") >= 0 && !slideshareDone)
                                    {
                                        slideshareDone = true;
                                        if (url.IndexOf("http") != 0)
                                        {
                                            url = "http://" + url;
                                        }
                                        string slidePage = App.GetRequest(url);
                                        if (!string.IsNullOrEmpty(slidePage))
                                        {
                                            string value = Core.GetTextParam(slidePage, "itemprop=\"name\">", "<");
                                            if (!string.IsNullOrEmpty(value) && this.names.IndexOf(value) < 0)
                                            {
                                                this.names.Add(value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Method4_Phones(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                try
                {
                    string request = App.GetRequest("http://www.whoismind.com/email/" + email + ".html");
                    if (!string.IsNullOrEmpty(request))
                    {
                        string link = Core.GetTextParam(request, "1.&nbsp; <a href=\"", "\"");
                        if (!string.IsNullOrEmpty(link))
                        {
                            link = "http://www.whoismind.com" + link;
                            string page = App.GetRequest(link);
                            if (!string.IsNullOrEmpty(page))
                            {
                                string name = Core.GetTextParam(page, "Registrant Name: ", "<");
                                if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
                                {
                                    this.names.Add(name);
                                }
                                string phone = Core.GetTextParam(page, "Registrant Phone: ", "<").Replace(".", "").Replace("+7", "8");
                                if (!string.IsNullOrEmpty(phone) && this.phones.IndexOf(phone) < 0)
                                {
                                    this.phones.Add(phone);
                                }
                                string address = Core.GetTextParam(page, "Registrant Postal Code: ", "<");
                                string city = Core.GetTextParam(page, "Registrant City: ", "<");
                                if (!string.IsNullOrEmpty(city))
                                {
                                    if (!this.isRusMos)
                                    {
                                        this.isRusMos = (city.IndexOf("Москва") >= 0 || city.IndexOf("Moscow") >= 0 || city.IndexOf("Moskva") >= 0);
                                    }
                                    if (!string.IsNullOrEmpty(address))
                                    {
                                        address += " ";
                                    }
                                    address += city;
                                }
                                else
                                {
                                    address = "";
                                }
                                string street = Core.GetTextParam(page, "Registrant Street: ", "<");
                                if (!string.IsNullOrEmpty(street))
                                {
                                    if (!string.IsNullOrEmpty(address))
                                    {
                                        address += ", ";
                                    }
                                    address += street;
                                }
                                if (!string.IsNullOrEmpty(address) && this.addresses.IndexOf(address) < 0)
                                {
                                    this.addresses.Add(address);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Method5_VkPhoto(string name)
        {
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(this.age) && !string.IsNullOrEmpty(this.birthday))
            {
                try
                {
                    string ageYears = this.age;
                    int index = this.age.IndexOf(" ");
                    if (index > 0)
                    {
                        ageYears = this.age.Substring(0, index);
                    }
                    string day = this.birthday;
                    string month = "";
                    string year = "";
                    index = this.birthday.IndexOf(" ");
                    if (index > 0)
                    {
                        day = this.birthday.Substring(0, index).Replace(" ", "");
                        string rest = this.birthday.Substring(index + 1);
                        index = rest.IndexOf(" ");
                        if (index > 0)
                        {
                            year = rest.Substring(index + 1).Replace(" ", "");
                            if (!string.IsNullOrEmpty(year))
                            {
                                if (this.birthday.IndexOf("январ") >= 0)
                                {
                                    month = "1";
                                }
                                if (this.birthday.IndexOf("феврал") >= 0)
                                {
                                    month = "2";
                                }
                                if (this.birthday.IndexOf("март") >= 0)
                                {
                                    month = "3";
                                }
                                if (this.birthday.IndexOf("апрел") >= 0)
                                {
                                    month = "4";
                                }
                                if (this.birthday.IndexOf("мая") >= 0)
                                {
                                    month = "5";
                                }
                                if (this.birthday.IndexOf("июн") >= 0)
                                {
                                    month = "6";
                                }
                                if (this.birthday.IndexOf("июл") >= 0)
                                {
                                    month = "7";
                                }
                                if (this.birthday.IndexOf("август") >= 0)
                                {
                                    month = "8";
                                }
                                if (this.birthday.IndexOf("сентябр") >= 0)
                                {
                                    month = "9";
                                }
                                if (this.birthday.IndexOf("октябр") >= 0)
                                {
                                    month = "10";
                                }
                                if (this.birthday.IndexOf("ноябр") >= 0)
                                {
                                    month = "11";
                                }
                                if (this.birthday.IndexOf("декабр") >= 0)
                                {
                                    month = "12";
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(day) && !string.IsNullOrEmpty(month) && !string.IsNullOrEmpty(year))
                    {
                        string cityFilter = "";
                        if (this.isRusMos)
                        {
                            cityFilter = "city%5D=1&c%5Bcountry%5D=1&c%5B";
                        }
                        string response = App.GetRequest("https://vk.com/search?c%5Bage_from%5D=" + ageYears + "&c%5Bage_to%5D=" + ageYears + "&c%5Bbday%5D=" + day + "&c%5Bbmonth%5D=" + month + "&c%5Bbyear%5D=" + year + "&c%5B"+cityFilter+"name%5D=1&c%5Bq%5D=" + name + "&c%5Bsection%5D=people");
                        if (!string.IsNullOrEmpty(response))
                        {
                            string photoHost = "https://pp.vk.me/";
                            string photoPath = Core.GetTextParam(response, photoHost, "\"");
                            if (!string.IsNullOrEmpty(photoPath) && this.photos.IndexOf(photoHost + photoPath) < 0)
                            {
                                string photo = photoHost + photoPath;
                                this.photos.Add(photo);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Method6_Spokeo(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                try
                {
                    string request = App.GetRequest("https://www.spokeo.com/social/profile?q=" + email + "&loaded=1");
                    if (!string.IsNullOrEmpty(request))
                    {
                        string name = Core.GetTextParam(request, "<div class='profile_summary_title'>", "</div>");
                        if (!string.IsNullOrEmpty(name) && this.names.IndexOf(name) < 0)
                        {
                            this.names.Add(name);
                        }
                        string photo = Core.GetTextParam(request, "\" src='", "'>");
                        if (!string.IsNullOrEmpty(photo) && this.photos.IndexOf(photo) < 0)
                        {
                            this.photos.Add(photo);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Method8_GImages(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                try
                {
                    string response = App.GetRequest("https://www.google.ru/search?q=!%22" + email.Replace("@", "%40") + "%22&newwindow=1&source=lnms&tbm=isch&sa=X&biw=1920&bih=1021");
                    if (!string.IsNullOrEmpty(response) && response.IndexOf("images/yellow-alert") < 0)
                    {
                        string thumbPrefix = "https://encrypted-tbn0.gstatic.com/images?q=";
                        string thumb = Core.GetTextParam(response, thumbPrefix, "\" ");
                        if (!string.IsNullOrEmpty(thumb) && this.photos.IndexOf(thumbPrefix + thumb) < 0)
                        {
                            this.photos.Add(thumbPrefix + thumb);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public string GetBestName()
        {
            string best = "";
            if (this.names.Count > 0)
            {
                bool hasRussian = false;
                using (List<string>.Enumerator enumerator = this.names.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string name = enumerator.Current;
                        if (name.IndexOf("@") < 0)
                        {
                            if (this.names.Count == 1)
                            {
                                return name;
                            }
                            if (Core.CountRusCharsInString(name) > 0)
                            {
                                hasRussian = true;
                            }
                        }
                    }
                }
                using (List<string>.Enumerator enumerator2 = this.names.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        string candidate = enumerator2.Current;
                        if (candidate.IndexOf("@") < 0)
                        {
                            if (!string.IsNullOrEmpty(candidate))
                            {
                                if (hasRussian)
                                {
                                    if (Core.CountRusCharsInString(candidate) > 0 && candidate.Length > best.Length)
                                    {
                                        best = candidate;
                                    }
                                }
                                else
                                {
                                    if (candidate.Length > best.Length)
                                    {
                                        best = candidate;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return best;
        }

        public static void FindAllAndOpenResult(string filter)
        {
            if (!App.InternetSources)
            {
                return;
            }
            filter = filter.Replace(" ", "");
            if (string.IsNullOrEmpty(filter))
            {
                App.InformDialogue("Не указан e-mail контакта для поиска!");
                return;
            }
            try
            {
                filter = App.StrToEmails(filter)[0];
            }
            catch { }
            if (string.IsNullOrEmpty(filter))
            {
                App.InformDialogue("Не указан e-mail контакта для поиска!");
                return;
            }
            App.Inform("Подождите...", "Выполняется запрос в Интернет...", true, "top");
            try
            {
                var SearchSocial = new SearchInSocial();
                SearchSocial.FindAll(filter);

                string html = "";

                html = "<html><meta charset=windows-1251><body>";
                html += "<h1>" + WebUtility.HtmlEncode(SearchSocial.nameBest) + "</h1>";
                html += "<p>E-mail: <a href=mailto:" + filter + ">" + filter + "</a></p>";
                if (!string.IsNullOrEmpty(SearchSocial.age))
                {
                    html += "<p><b>" + WebUtility.HtmlEncode(SearchSocial.age) + "</b></p>";
                }
                if (!string.IsNullOrEmpty(SearchSocial.birthday))
                {
                    html += "<p>День рождения: <b>" + WebUtility.HtmlEncode(SearchSocial.birthday) + "</b></p>";
                }
                foreach (var s in SearchSocial.phones)
                {
                    html += "<p>Тел.: <b>" + WebUtility.HtmlEncode(s) + "</b></p>";
                }
                foreach (var s in SearchSocial.addresses)
                {
                    html += "<p>Адрес: <b>" + WebUtility.HtmlEncode(s) + "</b></p>";
                }
                foreach (var s in SearchSocial.schools)
                {
                    html += "<p>Образование: <b>" + WebUtility.HtmlEncode(s) + "</b></p>";
                }
                foreach (var s in SearchSocial.companies)
                {
                    html += "<p>Место работы: <b>" + WebUtility.HtmlEncode(s) + "</b></p>";
                }
                if (SearchSocial.photos.Count > 0)
                {
                    html += "<br><p>";
                    foreach (var s in SearchSocial.photos)
                    {
                        html += "<img src=\"" + WebUtility.HtmlEncode(s) + "\" />&nbsp;&nbsp;";
                    }
                    html += "</p>";
                }
                html += "<hr>Информация найдена в открытых источниках и может быть неточной";
                html += "</body></html>";

                var filetemp = App.TempPath + App.SetNumNameFile(App.TempPath, filter + ".html");
                App.TextToFile(html, filetemp, App.DP_Encoding);
                if (App.SafeFileExists(filetemp))
                {
                    App.RunFile(new WindowInteropHelper(App.mainform).Handle, filetemp);
                }
                App.InformHide();
            }
            catch
            {
                App.InformHide();
                App.InformDialogue("Не удалось сформировать или открыть результат поиска!");
            }
        }
    }
}
